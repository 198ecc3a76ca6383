/*
 * Generates a random dungeon layout as a chain of rectangular rooms on a tile grid, and declares
 * the map and map-area data containers. BuildRandomDungeon resets the grid and places a centred
 * start room with a 2x2 stairs block and four start locations. It then keeps picking a random wall
 * of the newest room, uses AddRoom to place a room that shares that wall, and carves a door. After
 * three failed placements it either finishes by marking a stairs block in the last room, or
 * discards everything and starts over. Results are read from Tiles, Rooms and SingleTiles.
 */
using System;
using System.Collections.Generic;
using AdventureEditor.RandomDungeonGenerators;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Grid cells are indexed [x, y]. Rooms lists placed rooms in placement order, and SingleTiles
    /// collects start locations, doors and, at the end, a copy of every scanned cell.
    /// </summary>
    public class RandomDungeonGeneratorInterconnectedRooms
    {
        public RandomTileId[,] Tiles;
        public List<RandomDungeonRoomData> Rooms = new List<RandomDungeonRoomData>();
        public List<RandomDungeonTileObject> SingleTiles = new List<RandomDungeonTileObject>();

        public RandomDungeonGeneratorInterconnectedRooms(int width, int height)
        {
            Tiles = new RandomTileId[width, height];
        }

        /// <summary>
        /// Returns null, writing nothing, when the rectangle is out of range or covers any Floor
        /// cell. Otherwise it paints the room, records it in Rooms and returns it.
        /// </summary>
        RandomDungeonRoomData AddRoom(int x, int y, int width, int height, RandomTileId? ovverideTile)
        {
            if (x < 0)
                return null;

            if (y < 0)
                return null;

            // GetUpperBound is length minus one, so a room must end at least two cells before the
            // array edge. In a 40-wide grid, x+width must be 38 or less.
            if (x+width >= Tiles.GetUpperBound(0))
                return null;

            if (y+height >= Tiles.GetUpperBound(1))
                return null;

            // Only Floor cells block placement, so a new room may lay its wall over an existing
            // wall. The chaining in BuildRandomDungeon relies on this to make rooms share walls.
            for (int yc = 0; yc < height; yc++)
            {
                for (int xc = 0; xc < width; xc++)
                {
                    if (Tiles[xc + x, yc + y] == RandomTileId.Floor)
                        return null;
                }
            }

            RandomDungeonRoomData room = new RandomDungeonRoomData(x, y, width, height);

            for (int yc = 0; yc < height; yc++)
            {
                for (int xc = 0; xc < width; xc++)
                {
                    RandomTileId id = RandomTileId.Floor;

                    // Border cells become Wall and the rest Floor. A 5x5 room at (10,10) has walls
                    // on rows and columns 10 and 14 and a 3x3 floor from 11 to 13.
                    if (yc == 0 || xc == 0 || yc == height - 1 || xc == width - 1)
                        id = RandomTileId.Wall;

                    // When an override is given, it replaces every cell, border included.
                    if (ovverideTile.HasValue)
                        id = ovverideTile.Value;

                    Tiles[xc + x, yc + y] = id;
                }
            }

            Rooms.Add(room);

            return room;
        }

        /// <summary>
        /// Picks a side as a random value from 0 to 3 and a position along it, and Next(1, size -
        /// 1) keeps that position off the corners. Top and Left land on the room's own wall row or
        /// column. Right and Bottom land one cell past it (Width or Height rather than Width - 1),
        /// and BuildRandomDungeon steps back one cell for those sides. Coordinates are returned in
        /// grid space.
        /// </summary>
        void PickRandomWallInRoom(RandomDungeonRoomData room, ref int x, ref int y, ref RoomSideId side)
        {
            side = (RoomSideId)AppHelpers.Random.Next(0, 4);

            if (side == RoomSideId.Top)
            {
                x = AppHelpers.Random.Next(1, room.Width - 1);
                y = 0;
            }
            else if (side == RoomSideId.Right)
            {
                x = room.Width;
                y = AppHelpers.Random.Next(1, room.Height - 1);
            }
            else if (side == RoomSideId.Bottom)
            {
                x = AppHelpers.Random.Next(1, room.Width-1);
                y = room.Height;
            }
            else if (side == RoomSideId.Left)
            {
                x = 0;
                y = AppHelpers.Random.Next(1, room.Height - 1);
            }

            x = x + room.X;
            y = y + room.Y;
        }

        /// <summary>
        /// Writes id into a width-by-height rectangle with no bounds checks, so callers must keep
        /// it inside the grid.
        /// </summary>
        void SetTilesAt(int x, int y, int width, int height, RandomTileId id)
        {
            for (int yc = 0; yc < height; yc++)
            {
                for (int xc = 0; xc < width; xc++)
                {
                    Tiles[xc + x, yc + y] = id;
                }
            }
        }

        public void BuildRandomDungeon()
        {
            // These are upper bounds (length minus one), so the clearing loop and the final export
            // cover indices 0 to length - 2.
            int width = Tiles.GetUpperBound(0);
            int height = Tiles.GetUpperBound(1);

            bool repeat = true;

            // Each pass of this loop is a full attempt. A failed attempt discards all rooms and
            // tiles and starts over.
            while (repeat)
            {
                for (int yc = 0; yc < height; yc++)
                {
                    for (int xc = 0; xc < width; xc++)
                    {
                        Tiles[xc, yc] = RandomTileId.Void;
                    }
                }
                Rooms.Clear();
                SingleTiles.Clear();

                // The start room is 5 to 7 cells per side and centred. AddRoom's result is used
                // without a null check, so the grid must be large enough to hold it.
                int roomWidth = AppHelpers.Random.Next(5,8);
                int roomHeight = AppHelpers.Random.Next(5,8);

                RandomDungeonRoomData current = AddRoom((width - roomWidth) / 2, (height - roomHeight) / 2, roomWidth, roomHeight, null);
                // The 2x2 block at interior offsets (1,1) to (2,2) becomes StairsExit in the grid,
                // and the same four cells are listed below as StartLocation entries.
                SetTilesAt(current.X + 1, current.Y + 1, 2, 2, RandomTileId.StairsExit);

                SingleTiles.Add(new RandomDungeonTileObject(RandomTileId.StartLocation, current.X + 2, current.Y +1));
                SingleTiles.Add(new RandomDungeonTileObject(RandomTileId.StartLocation, current.X + 2, current.Y +2));
                SingleTiles.Add(new RandomDungeonTileObject(RandomTileId.StartLocation, current.X + 1, current.Y +2));
                SingleTiles.Add(new RandomDungeonTileObject(RandomTileId.StartLocation, current.X + 1, current.Y +1));
                
                // Counts failed placements for the whole attempt. It is never reset on success, so
                // the third failure overall ends the chain.
                int retries = 0;

                while (true)
                {
                    int wallX = 0;
                    int wallY = 0;
                    RoomSideId wallSide = RoomSideId.Top;

                    // New rooms always branch from the most recently placed room, so the layout
                    // forms a single chain.
                    PickRandomWallInRoom(current, ref wallX, ref wallY, ref wallSide);

                    int doorWallX = wallX;
                    int doorWallY = wallY;

                    // New rooms are 3 to 7 cells per side. The offsets below use Next(1, size -
                    // 1), so the door never falls on a corner of the new room.
                    roomWidth = AppHelpers.Random.Next(3, 8);
                    roomHeight = AppHelpers.Random.Next(3, 8);

                    RandomDungeonRoomData newRoom = null;

                    // Each branch places the new room so that one of its walls lies on the chosen
                    // wall line. Top: y becomes y - roomHeight + 1, so the new room's bottom row
                    // is the current top wall. Bottom example: for a 5x5 room at (10,10) with
                    // picked point (12,15), y and the door y step back to 14. With offset 1, the
                    // new room starts at (11,14), with its top wall on row 14 and the door at
                    // (12,14).
                    if (wallSide == RoomSideId.Top)
                    {
                        wallY -= roomHeight;
                        int offsetX = AppHelpers.Random.Next(1, roomWidth - 1);
                        wallX -= offsetX;
                        wallY++;
                    }
                    else if (wallSide == RoomSideId.Bottom)
                    {
                        int offsetX = AppHelpers.Random.Next(1, roomWidth - 1);
                        wallX -= offsetX;
                        wallY--;
                        doorWallY--;
                    }
                    else if (wallSide == RoomSideId.Left)
                    {
                        wallX -= roomWidth;
                        int offsetY = AppHelpers.Random.Next(1, roomHeight - 1);
                        wallY -= offsetY;
                        wallX++;
                    }
                    else if (wallSide == RoomSideId.Right)
                    {
                        int offsetY = AppHelpers.Random.Next(1, roomHeight - 1);
                        wallY -= offsetY;
                        wallX--;
                        doorWallX--;
                    }

                    newRoom = AddRoom(wallX, wallY, roomWidth, roomHeight, null);

                    if (newRoom == null)
                    {
                        // On the third failure, if there are more than five rooms and the last
                        // room is at least 5x5, its stairs block is marked and generation
                        // finishes. Otherwise the break returns to the outer loop, which restarts
                        // because repeat is still true.
                        if (retries == 2)
                        {
                            if (Rooms.Count > 5)
                            {
                                if (Rooms[Rooms.Count - 1].Width >= 5 && Rooms[Rooms.Count - 1].Height >= 5)
                                {
                                    SetTilesAt(Rooms[Rooms.Count - 1].X + 1, Rooms[Rooms.Count - 1].Y + 1, 2, 2, RandomTileId.StairsExit);

                                    repeat = false;
                                    break;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }

                        retries++;
                    }
                    else
                    {
                        // The door is carved after AddRoom because AddRoom has just written Wall
                        // over this shared cell.
                        Tiles[doorWallX, doorWallY] = RandomTileId.Floor;
                        SingleTiles.Add(new RandomDungeonTileObject(RandomTileId.Door, doorWallX, doorWallY));
                        current = newRoom;
                    }
                }
            }

            // Appends one entry per scanned cell after the start and door entries, so SingleTiles
            // can hold several entries for the same coordinates.
            for (int yy = 0; yy < height; yy++)
            {
                for (int xx = 0; xx < width; xx++)
                {
                    SingleTiles.Add( new RandomDungeonTileObject(Tiles[xx, yy], xx, yy ));
                }
            }
        }
    }

    /// <summary>
    /// A tile id at grid coordinates, used for start locations, doors and the final per-cell
    /// export.
    /// </summary>
    public class RandomDungeonTileObject
    {
        public RandomTileId Id;
        public int X;
        public int Y;

        public RandomDungeonTileObject(RandomTileId id, int x, int y)
        {
            Id = id;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Data container for a map: content lists, its areas, script data, a back-reference to the
    /// owning GameSession and an XmlData header.
    /// </summary>
    public class Map
    {
        public string Id;
        public string Name;
        public bool FogofWarDisabled;

        public List<Spell> Spells = new List<Spell>();
        public List<Condition> Conditions = new List<Condition>();
        public List<ConditionCheck> Checks = new List<ConditionCheck>();
        public List<Quest> Quests = new List<Quest>();

        public List<XmlData> ScriptRefs = new List<XmlData>();

        public List<MapArea> Areas = new List<MapArea>();
        public ScriptComponent Script = new ScriptComponent();
        public List<ScriptCounter> Counters = new List<ScriptCounter>();

        public GameSession GameRef;
        public MapGenerationAlgorithmId MapGenerationAlgorithm;

        public XmlData XmlHeader;
    }

    public class MapArea
    {
        public string Id;
        public Map MapRef;

        public List<MapRegion> Regions = new List<MapRegion>();

        /// <summary>
        /// One list of map objects per tile. This array and the bool arrays below are
        /// one-dimensional, with Width and Height kept alongside.
        /// </summary>
        public List<MapObject>[] Tiles;

        public int Width;
        public int Height;

        public List<MapObject> MapObjects = new List<MapObject>();

        public bool[] TilesDiscovered;
        public bool[] TilesVisible;

        public bool[] TilesWithObjects;

        public bool[] tilePathIsBlocked;
        public bool[] tilePathIsTraped;

        public int X = 0;
        public int Y = 0;

        public PriorityQueueB<int> staticPathPriorityQue;
        public List<PathFinderNode> staticPathClosedList;

        public List<PathFinderNode> TempList = new List<PathFinderNode>();

        public PathFinderNodeFast[] CalcGrid;
    }
}
