using System;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.Serialization.Json;
using DarkQuestSilverlight;
using Microsoft.Xna.Framework;

namespace AdventureEditor.RandomDungeonGenerators
{
    /// <summary>
    /// One map object to place on a linked tile. ScriptRefs starts as an empty list, so callers can
    /// add to it without a null check.
    /// </summary>
    public class RandomDungeonTileMapObjectData
    {
        public MapObjectType Type;
        public List<string> ScriptRefs = new List<string>();
    }

    /// <summary>
    /// Description of a tile that is linkable to others
    /// </summary>
    public class RandomDungeonLinkedTileData
    {
        /// <summary>
        /// Starts empty rather than null. The AdjacentTiles entries below stay null until a
        /// neighbour is linked on that side.
        /// </summary>
        public List<RandomDungeonTileMapObjectData> MapObjects = new List<RandomDungeonTileMapObjectData>();

        // 0 = top
        // 1 = right
        // 2 = bottom
        // 3 = left
        // This is depending on how the tile is build. 
        public RandomDungeonLinkedTileData[] AdjacentTiles = new RandomDungeonLinkedTileData[4];
    }

    /// <summary>
    /// Contains data that describes the generated room
    /// </summary>
    public class RandomDungeonRoomData
    {
        /// <summary>
        /// Stays Unknown until a side of entry is assigned.
        /// </summary>
        public DungeonGeneratorDirectionId PointofEntry = DungeonGeneratorDirectionId.Unknown;

        public int X;
        public int Y;
        public int Width;
        public int Height;

        /// <summary>
        /// Position and size are stored as given; nothing here checks that Width or Height is
        /// positive.
        /// </summary>
        public RandomDungeonRoomData(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }   
    }

    /// <summary>
    /// Describes a tile building-block
    /// </summary>
    public class RandomDungeonTileObject
    {
        /// <summary>
        /// The constructor does not touch this, so it reads Unknown until set afterwards.
        /// </summary>
        public DungeonGeneratorDirectionId RoomDirection = DungeonGeneratorDirectionId.Unknown;

        public RandomFamilyTileId Id;

        /// <summary>
        /// None is the zero value and means no specific variant, so only the family Id describes
        /// the tile.
        /// </summary>
        public RandomSpecificTileId SpecificId = RandomSpecificTileId.None;

        // The size in tiles these data represents
        public int X, Y, Width, Height;

        /// <summary>
        /// The constructor does not initialise this or DynamicVariables, so both are null until
        /// assigned.
        /// </summary>
        public List<string> ScriptRefs;

        public List<NameValuePair> DynamicVariables;

        // This tileobject might need a reference to a ConnectionPoint that leads to - or is occupied by another room
        public RandomDungeonLinkedRoomConnectionPoint ConnectionPoint;  
        
        // Name to link with a map object in script form, also used to find this tile again in the RandomDungeonData class
        public string Name;

        /// <summary>
        /// Only Id and position are set; Width and Height stay 0 until assigned.
        /// </summary>
        public RandomDungeonTileObject(RandomFamilyTileId id, int x, int y)
        {
            Id = id;
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Bounding box of the current area being used
    /// </summary>
    public class RandomDungeonAreaBoundingBox
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public RandomDungeonAreaTypeId TypeId;

        public int DungeonDepth;
        public bool IsAttachedRoom;
    }

    /// <summary>
    /// Describes a point to link, to a linkable description format
    /// </summary>
    public class RandomDungeonLinkedRoomConnectionPoint
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public DungeonGeneratorDirectionId Direction;

        public RandomDungeonAreaTypeId AreaId;            // Metadata about this point

        public int DungeonDepth;
        public bool LeadsToAttachedRoom;
    }

    /// <summary>
    /// Dimensions to pick from when generating rooms
    /// </summary>
    public class RandomDungeonRoomDimensions
    {
        public int Width;
        public int Height;
        public int Chance;
        /// <summary>
        /// With this overload Chance stays 0.
        /// </summary>
        public RandomDungeonRoomDimensions(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public RandomDungeonRoomDimensions(int width, int height, int chance)
        {
            Width = width;
            Height = height;
            Chance = chance;
        }
    }

    /// <summary>
    /// Unknown is 0, so an unassigned field reads as Unknown. The order here (Top, Right, Left,
    /// Bottom) differs from the top/right/bottom/left slots of AdjacentTiles, so convert between
    /// the two explicitly rather than by casting.
    /// </summary>
    public enum DungeonGeneratorDirectionId
    {
        Unknown = 0,
        Top,
        Right,
        Left,
        Bottom,
    }

    /// <summary>
    /// Values are implicit, so inserting a member shifts the numeric value of every later one.
    /// </summary>
    public enum RandomDungeonAreaTypeId
    {
        Corridor,           // simple corridor
        StartRoom,          // player start location
        ExitRoom,
        Room,               // simple room
        BigBossRoom,
    }


    /// Our random generator depends on the tile description modules. 
    /// The "Random" tiles however simply describe a tile in case we can't find a "real" tile to use
    public enum RandomFamilyTileId
    {
        /// <summary>
        /// Void is 0, so a default RandomFamilyTileId means no tile at all.
        /// </summary>
        Void = 0,
        Wall,
        Floor,
        Door,
        StairsEntrance,
        StairsExit,
        Monster,
        StartLocation,
        ExpansionPoint,
        Debris,
        Torch,
        LuckyStar,
        Chest,
        Barrel,
        BigTable,
        SmallTable,

        SkeletonCorpse,
        WoodenChair, 
        Bookshelf,
        SpearTrap,
    }

    public enum RandomSpecificTileId
    {
        None = 0,
        DungeonFloor,
        DoorFloor,
        Debris1,
        Debris2,
        Debris3,
        Debris4,
        Debris5,
        Debris6,
        Debris7,
        Debris8,
        Debris9,
        Debris10,
        Orc,
        OrcElite,
        OrcMage,
        Goblin,
        GoblinElite,
        OrcWarlord,
        SkeletonBoss,
        Warlock,
        Mummy,
        Zombie,
        Skeleton,
        Licha,
        AzkallorHimself,
        DoorJammed,
        FloorPush1,
    }

    /// <summary>
    /// Floor is 0, so a new RandomDungeonTileMapObjectData has Type Floor until assigned. Values
    /// are implicit, so reordering members changes every stored number.
    /// </summary>
    public enum MapObjectType
    {
        Floor = 0,
        FallingFloor,
        Door,
        Wall,
        Stairs,
        StairsVillage,
        Decoration,
        Trap,
        Chest,
        Character,
        HiddenTreasure,
        Teleporter,
        BreakableTreasure,
        Sign,
        Pickup,
        Special,
        ActivatePickup,

        PointofIntrestWalk,
        PointofIntrestInteract,
        ChangeArea,

        Searchable,
        Trigger,
        ItemTrigger,
        Spell,
    }
}
