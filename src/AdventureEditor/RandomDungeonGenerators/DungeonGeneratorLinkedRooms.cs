/*
 * Generates a random dungeon as a chain of walled rooms joined by doors, decorates it, and turns
 * it into map-object XML data. BuildRandomDungeon places a fixed start room. It then alternates
 * two steps while a depth counter runs down to zero: GenerateNextEnclosedSpace sizes and places
 * the next area into the NextEnclosedSpace fields, and BuildEnclosedSpace builds that area and
 * picks an exit that fits. After the chain is complete, a fixed sequence of passes adds side
 * rooms, reshapes walls and places doors, triggers, furniture, chests, monsters, traps, torches,
 * debris and scripts. Each pass walks AreaBoundingBoxes and the inherited tile collections, and
 * ConvertToXmlDungeon then maps each tile to an object id, angle and position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace AdventureEditor.RandomDungeonGenerators
{
    /// <summary>
    /// Per-generation state lives in instance fields. BuildRandomDungeon clears its own lists and
    /// the inherited SingleTiles and TilesPerCell before each run, so one instance can be reused
    /// for a fresh dungeon but holds only the most recent result.
    /// </summary>
    public class DungeonGeneratorLinkedRooms : RandomDungeonGeneratorBase
    {
        /// <summary>
        /// These four fields hold the floor rectangle, without its wall ring, computed by the last
        /// GenerateNextEnclosedSpace call. Callers read them straight after a successful call and
        /// pass them to BuildEnclosedSpace, so any other GenerateNextEnclosedSpace call in between
        /// overwrites the pending area.
        /// </summary>
        private int NextEnclosedSpaceX;
        private int NextEnclosedSpaceY;
        private int NextEnclosedSpaceWidth;
        private int NextEnclosedSpaceHeight;

        /// <summary>
        /// Holds the outer rectangle of every area, including its one-cell wall ring, tagged with
        /// its type and depth. IsBoundingAreaCovered tests new areas against it, every decoration
        /// pass scans cells by iterating it, and CalculateNextRoomType looks at its last entry.
        /// </summary>
        private List<RandomDungeonAreaBoundingBox> AreaBoundingBoxes = new List<RandomDungeonAreaBoundingBox>();
        /// <summary>
        /// Records the exit directions chosen so far, starting with the start room's exit.
        /// CalculateRandomDirection gives fewer chances to any direction found among the last three
        /// entries, which makes the chain less likely to keep heading the same way.
        /// </summary>
        private List<DungeonGeneratorDirectionId> OrderOfExitDirections = new List<DungeonGeneratorDirectionId>();

        /// <summary>
        /// The randomizer and settings go to the base class; RandomRange and Settings, used
        /// throughout this class, are not defined here.
        /// </summary>
        public DungeonGeneratorLinkedRooms(Random randomizer, RandomGeneratorSettings settings) : base(randomizer, settings)
        {
        }

        /// <summary>
        /// Keeps only the wall where a cell holds both a wall and a floor tile. For each wall in
        /// SingleTiles it scans the whole list again for floors at the same X and Y, so the cost
        /// grows with the square of the tile count. It runs after GenerateAttachedRooms so that
        /// side rooms are cleaned too.
        /// </summary>
        private void ClearFloorsUnderWalls()
        {
            // Matches are collected first because SingleTiles is scanned by index in both loops;
            // removing during the scan would shift later entries and skip some of them.
            List<RandomDungeonTileObject> tilesToDelete = new List<RandomDungeonTileObject>();

            for (int i = 0; i < SingleTiles.Count; i++)
            {
                if (SingleTiles[i].Id == RandomFamilyTileId.Wall)
                {
                    for (int j = 0; j < SingleTiles.Count; j++)
                    {
                        if (SingleTiles[j].Id == RandomFamilyTileId.Floor && SingleTiles[j].X == SingleTiles[i].X && SingleTiles[j].Y == SingleTiles[i].Y)
                        {
                            tilesToDelete.Add(SingleTiles[j]);
                        }
                    }
                }
            }
            // Removal happens only after both scans finish, so the comparisons above always see
            // the complete tile list.
            for (int j = 0; j < tilesToDelete.Count; j++)
            {
                SingleTiles.Remove(tilesToDelete[j]);
            }
        }

        /// <summary>
        /// Maps one generated tile to an editor object id and returns null for tiles with no
        /// object, which ConvertToXmlDungeon then skips. Orientation and offset values are appended
        /// to pairs as a side effect. Jammed doors also have their ScriptRefs replaced here, so the
        /// call changes the tile and is meant to run once per tile during export.
        /// </summary>
        private string GetXmlIdFromMapObject(RandomDungeonTileObject tile, List<System.Windows.NameValuePair> pairs)
        {
            switch (tile.Id)
            {
                case RandomFamilyTileId.SmallTable: return "DungeonTable4Tile";
                case RandomFamilyTileId.WoodenChair: return "WoodenChair";
                case RandomFamilyTileId.Bookshelf: return "Bookshelf";
                case RandomFamilyTileId.SpearTrap: return "Spear";
                case RandomFamilyTileId.BigTable: return "Roundtable";
                case RandomFamilyTileId.SkeletonCorpse: return "Skeleton4tile";
                case RandomFamilyTileId.LuckyStar: return "StarReward";
                // Monster and debris ids are the specific id's enum name as text, so those enum
                // member names have to match object ids known to the editor data.
                case RandomFamilyTileId.Monster: return tile.SpecificId.ToString();
                case RandomFamilyTileId.Barrel: return "Barrel";
                case RandomFamilyTileId.Chest:
                    {
                        // The chest angle follows the first adjacent wall found, checked in this
                        // order: below (Y + 1), right, left, then above, giving 0, 270, 90 and 180
                        // degrees. A chest with no adjacent wall gets no RenderAngle pair and
                        // keeps its default angle.
                        if (HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Wall))
                        {
                            pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "0" });
                        }
                        else if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Wall))
                        {
                            pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "270" });
                        }
                        else if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Wall))
                        {
                            pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "90" });
                        }
                        else if (HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Wall))
                        {
                            pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "180" });
                        }
                        return "Chest2Tiles";
                    }
                case RandomFamilyTileId.Debris:
                    // Debris gets a random rotation between 1 and 360 and a pixel offset between
                    // -20 and 20 on each axis every time it is exported. Converting the same
                    // generated dungeon twice therefore gives different debris placement;
                    // GridCell's ToString formats the offset value.
                    pairs.Add(new System.Windows.NameValuePair("RenderAngle", RandomRange(1, 360).ToString()));
                    pairs.Add(new System.Windows.NameValuePair("PixelOffset", new DarkQuestSilverlight.GridCell(RandomRange(-20, 20), RandomRange(-20, 20)).ToString()));
                    return tile.SpecificId.ToString();
                case RandomFamilyTileId.Torch:
                    {
                        // Torches stand on wall cells and are angled toward the first neighbouring
                        // floor, checked left, above, right, then below, which gives 0, 90, 180
                        // and 270 in that order. A torch with no floor neighbour gets no angle
                        // pair.
                        if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Floor))
                        {
                            pairs.Add(new System.Windows.NameValuePair("RenderAngle", "0"));
                        }
                        else if (HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Floor))
                        {
                            pairs.Add(new System.Windows.NameValuePair("RenderAngle", "90"));
                        }
                        else if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Floor))
                        {
                            pairs.Add(new System.Windows.NameValuePair("RenderAngle", "180"));
                        }
                        else if (HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Floor))
                        {
                            pairs.Add(new System.Windows.NameValuePair("RenderAngle", "270"));
                        }
                        return "Torch";
                    }
                case RandomFamilyTileId.Door:
                    {
                        // Single-cell doors use the DoorNew3x2 object and carry a RenderAngle.
                        // Doors spanning two cells come from exits whose CalculatedRandomDoorSize
                        // was 2; they use a double-door model picked by direction, with the
                        // rotation built into the id, and get no angle pair.
                        if (tile.Width == 1 && tile.Height == 1)
                        {
                            // Jammed doors are created by GenerateStuckDoors with direction
                            // Unknown. Their angle therefore comes from the first adjacent floor
                            // cell, checked below, right, left, then above, and the DoorJammed
                            // script is attached here during export rather than at generation
                            // time.
                            if (tile.SpecificId == RandomSpecificTileId.DoorJammed)
                            {
                                tile.ScriptRefs = new List<string>();
                                tile.ScriptRefs.Add("DoorJammed");
                                if (HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Floor))
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "0" });
                                }
                                else if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Floor))
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "270" });
                                }
                                else if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Floor))
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "90" });
                                }
                                else if (HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Floor))
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "180" });
                                }
                            }
                            else
                            {
                                // Doors cut from connection points carry the exit direction,
                                // mapped Top 0, Right 90, Bottom 180, Left 270; the DoorFloor case
                                // below uses the same mapping.
                                if (tile.RoomDirection == DungeonGeneratorDirectionId.Top)
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "0" });
                                }
                                else if (tile.RoomDirection == DungeonGeneratorDirectionId.Right)
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "90" });
                                }
                                else if (tile.RoomDirection == DungeonGeneratorDirectionId.Bottom)
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "180" });
                                }
                                else if (tile.RoomDirection == DungeonGeneratorDirectionId.Left)
                                {
                                    pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "270" });
                                }
                            }
                            return "DoorNew3x2";
                        }
                        else
                        {
                            // Each direction picks its own double-door model. A multi-cell door
                            // whose direction is none of the four falls through to the break and
                            // then returns null, so no object is written for it.
                            if (tile.RoomDirection == DungeonGeneratorDirectionId.Top)
                            {
                                return "DoubleDoorWoodenV270";
                            }
                            else if (tile.RoomDirection == DungeonGeneratorDirectionId.Right)
                            {
                                return "DoubleDoorWooden";
                            }
                            else if (tile.RoomDirection == DungeonGeneratorDirectionId.Bottom)
                            {
                                return "DoubleDoorWoodenV90";
                            }
                            else if (tile.RoomDirection == DungeonGeneratorDirectionId.Left)
                            {
                                return "DoubleDoorWoodenH180";
                            }
                        }
                        // Leaves the switch so the method ends with the shared null return.
                        break;
                    }
                case RandomFamilyTileId.StairsEntrance:
                    return "DungeonStairsEntranceNoVillage";
                case RandomFamilyTileId.StairsExit:
                    return "DungeonStairs";
                case RandomFamilyTileId.Floor:
                    {
                        // DoorFloor tiles lie under every door opening and turn with the door's
                        // direction. FloorPush1 marks the trigger plate that GenerateDoorTriggers
                        // places, and any other floor exports as plain dungeon floor.
                        if (tile.SpecificId == RandomSpecificTileId.DoorFloor)
                        {
                            if (tile.RoomDirection == DungeonGeneratorDirectionId.Top)
                            {
                                pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "0" });
                            }
                            else if (tile.RoomDirection == DungeonGeneratorDirectionId.Right)
                            {
                                pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "90" });
                            }
                            else if (tile.RoomDirection == DungeonGeneratorDirectionId.Bottom)
                            {
                                pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "180" });
                            }
                            else if (tile.RoomDirection == DungeonGeneratorDirectionId.Left)
                            {
                                pairs.Add(new System.Windows.NameValuePair() { Name = "RenderAngle", Value = "270" });
                            }
                            return "DoorFloor";
                        }
                        else if (tile.SpecificId == RandomSpecificTileId.FloorPush1)
                        {
                            return "FloorPush1";
                        }
                        else
                        {
                            return "DungeonFloor";
                        }
                    }
                case RandomFamilyTileId.Wall:
                    {
                        // Picks a wall piece from the pattern of walkable neighbours, where floor
                        // and either stairs tile count as walkable. The first four tests need two
                        // orthogonal neighbours and the diagonal between them walkable. The next
                        // four need two orthogonal walls with the diagonal between them walkable.
                        // The last four pick by the first walkable side: right, below, left,
                        // above. Example: floor to the right, above and up-right returns
                        // DungeonWallNewSquares5. A wall matching no test returns null and is not
                        // exported.
                        if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X + 1, tile.Y - 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares5";
                        }
                        else if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X + 1, tile.Y + 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares6";
                        }
                        else if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X - 1, tile.Y + 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares7";
                        }
                        else if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit)
                            && HasTileTypeAt(tile.X - 1, tile.Y - 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares8";
                        }
                        else if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X + 1, tile.Y + 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares9";
                        }
                        else if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X - 1, tile.Y + 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares10";
                        }
                        else if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X - 1, tile.Y - 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares11";
                        }
                        else if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Wall)
                            && HasTileTypeAt(tile.X + 1, tile.Y - 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares12";
                        }
                        else if (HasTileTypeAt(tile.X + 1, tile.Y, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares1";
                        }
                        else if (HasTileTypeAt(tile.X, tile.Y + 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares2";
                        }
                        else if (HasTileTypeAt(tile.X - 1, tile.Y, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares3";
                        }
                        else if (HasTileTypeAt(tile.X, tile.Y - 1, RandomFamilyTileId.Floor, RandomFamilyTileId.StairsEntrance, RandomFamilyTileId.StairsExit))
                        {
                            return "DungeonWallNewSquares4";
                        }
                        break;
                    }
                case RandomFamilyTileId.StartLocation:
                    return "StartLocation";
            }
            return null;
        }

        /// <summary>
        /// Builds the export tree with one MapObject child per tile that GetXmlIdFromMapObject maps
        /// to an id. That call runs before Name, Id and Position are added, so any angle or offset
        /// pairs it appends come first in each object's NameValues.
        /// </summary>
        public DarkQuestSilverlight.XmlData ConvertToXmlDungeon()
        {
            DarkQuestSilverlight.XmlData root = new DarkQuestSilverlight.XmlData();

            for (int i = 0; i < SingleTiles.Count; i++)
            {
                DarkQuestSilverlight.XmlData mapObjectData = new DarkQuestSilverlight.XmlData();
                mapObjectData.Type = "MapObject";
                // A tile mapped to null is dropped; its XmlData node is never attached to root, so
                // anything added to that node is discarded with it.
                string xmlId = GetXmlIdFromMapObject(SingleTiles[i], mapObjectData.NameValues);
                if (xmlId != null)
                {
                    // The tile's Name is exported as the object's Name. This is the value
                    // GenerateDoorTriggers stores in triggerDoorName, which lets a trigger plate
                    // refer to its door.
                    mapObjectData.NameValues.Add(new System.Windows.NameValuePair() { Name = "Name", Value = SingleTiles[i].Name });
                    mapObjectData.NameValues.Add(new System.Windows.NameValuePair() { Name = "Id", Value = xmlId });
                    mapObjectData.NameValues.Add(new System.Windows.NameValuePair() { Name = "Position", Value = SingleTiles[i].X.ToString() + "," + SingleTiles[i].Y.ToString() });
                    root.Children.Add(mapObjectData);

                    // randomise the tile itself
                    switch (SingleTiles[i].Id)
                    {
                        case RandomFamilyTileId.Floor:
                            {
                                // Each floor cell gets a TileIndex made of two random values from
                                // RandomRange(0, 3), written as "a,b", so neighbouring floor cells
                                // can show different texture variants.
                                mapObjectData.NameValues.Add(new System.Windows.NameValuePair() { Name = "TileIndex", Value = RandomRange(0, 3) + "," + RandomRange(0, 3) });
                                break;
                            }
                    }

                    // All script refs are joined with ", " into one ScriptRefs value, in list
                    // order. For a chest this gives OpenChestManualDrops, then one
                    // DropCoinsOnGround per coin, and DropLuckyStar last if GenerateScripts picked
                    // that chest.
                    if (SingleTiles[i].ScriptRefs != null && SingleTiles[i].ScriptRefs.Count > 0)
                    {
                        string refs = SingleTiles[i].ScriptRefs[0];
                        for (int j = 1; j < SingleTiles[i].ScriptRefs.Count; j++)
                        {
                            refs += ", " + SingleTiles[i].ScriptRefs[j];
                        }
                        mapObjectData.NameValues.Add(new System.Windows.NameValuePair() { Name = "ScriptRefs", Value = refs });
                    }

                    // include the dynamic script variables with the script refs
                    if (SingleTiles[i].DynamicVariables != null && SingleTiles[i].DynamicVariables.Count > 0)
                    {
                        // Dynamic variables go into a ScriptDynamicVariable child node, not into
                        // the object's own pairs. GenerateDoorTriggers uses this to hand the
                        // target door's name to the OpenDoorByTrigger script.
                        DarkQuestSilverlight.XmlData scriptDynamicVariableData = new DarkQuestSilverlight.XmlData();
                        scriptDynamicVariableData.Type = "ScriptDynamicVariable";

                        for (int j = 0; j < SingleTiles[i].DynamicVariables.Count; j++)
                        {
                            scriptDynamicVariableData.NameValues.Add(new System.Windows.NameValuePair(SingleTiles[i].DynamicVariables[j].Name, SingleTiles[i].DynamicVariables[j].Value));
                        }
                        mapObjectData.Children.Add(scriptDynamicVariableData);
                    }
                }
            }
            return root;
        }

        /// <summary>
        /// Runs a full generation and returns false when the main chain cannot be completed. The
        /// partial tiles and areas stay in place until the next call clears them at its start; on
        /// success the decoration passes run and true is returned.
        /// </summary>
        public override bool BuildRandomDungeon()
        {
            // The base implementation runs first and its return value is not used; the collections
            // are emptied afterwards.
            base.BuildRandomDungeon();

            OrderOfExitDirections.Clear();
            AreaBoundingBoxes.Clear();
            SingleTiles.Clear();
            TilesPerCell.Clear();

            // totalDepth counts down from DungeonLength, and each loop pass builds one area at the
            // current depth. The type of each area is chosen one depth earlier, because
            // BuildEnclosedSpace sizes the following area using its own depth. So the area built
            // at depth 1 can be the boss room and the one at depth 0 the exit room.
            int totalDepth = Settings.DungeonLength;
            RandomDungeonLinkedRoomConnectionPoint connectionPoint = BuildStartingRoom();
            connectionPoint.DungeonDepth = 0;
            // Sizes and places the first area behind the start room's door. The result is not
            // checked, since the start room is the only area so far and the new rectangle lies
            // beyond its wall.
            GenerateNextEnclosedSpace(connectionPoint, totalDepth, true, false);
            while (totalDepth >= 0)
            {
                // Builds the area waiting in the NextEnclosedSpace fields, which the call above
                // filled for the first pass and BuildEnclosedSpace fills for every later pass. The
                // returned exit point leads to the next area, or is null when no exit was
                // prepared.
                connectionPoint = BuildEnclosedSpace(connectionPoint, NextEnclosedSpaceX, NextEnclosedSpaceY, NextEnclosedSpaceWidth, NextEnclosedSpaceHeight, totalDepth, true, false);
                totalDepth--;
                // Null at depth 0 is the normal end: the exit stairs were placed, or no exit was
                // needed. Null with depth still left means no exit direction fitted, so the chain
                // cannot continue.
                if (connectionPoint == null && totalDepth >= 0)
                {
                    // failure!!!! need to restart sadly
                    return false;
                }
            }

            if (totalDepth < 0)
            {
                // The passes run in an order later ones rely on. Attached rooms come first so they
                // get the same treatment as other areas. Wall cleanup and reshaping follow, so
                // objects are placed on the final layout. Doors are placed before furniture and
                // chests, which avoid door cells. GenerateScripts runs last because it scripts the
                // chests and barrels placed earlier.
                GenerateAttachedRooms();
                ClearFloorsUnderWalls();
                GenerateExtraWalls();
                RemoveUnncesaryWalls();
                GenerateDoorTriggers();
                GenerateStuckDoors();
                GenerateFurniture();
                GenerateTreasures();
                GenerateMonsters();
                GenerateTraps();
                GenerateDebris();
                GenerateScripts();
            }
            return true;
        }

        private void GenerateCorridorsWithoutDoors()
        {
        }

        /// <summary>
        /// Adds monsters to every area except the start room, choosing how many by area type. Boss
        /// rooms get a 2x2 warlord plus guards, corridors occasionally get one monster, and normal
        /// rooms get a count drawn from a table weighted by room size. Exit rooms collect candidate
        /// cells but match no branch, so they get none.
        /// </summary>
        private void GenerateMonsters()
        {
            List<DarkQuestSilverlight.GridCell> possiblePositions = new List<DarkQuestSilverlight.GridCell>();

            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                // The start room is skipped so that no monster is placed where the player enters.
                if (AreaBoundingBoxes[i].TypeId != RandomDungeonAreaTypeId.StartRoom)
                {
                    // The candidate list is shared across areas and cleared here, so each area
                    // only draws from cells inside its own bounding box that pass HasEmptyFloorAt.
                    possiblePositions.Clear();
                    for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                    {
                        for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                        {
                            if (HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j))
                            {
                                possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            }
                        }
                    }

                    if (AreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.BigBossRoom)
                    {
                        // boss is always on a 2x2 tile!!
                        RandomSpecificTileId[] ids = null;

                        // Cells are drawn at random and discarded until one has the other three
                        // cells of a 2x2 block empty as well; that cell becomes the top-left of
                        // the warlord. If no cell qualifies, the room gets no warlord but still
                        // gets guards below.
                        while (possiblePositions.Count > 0)
                        {
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            DarkQuestSilverlight.GridCell cell = possiblePositions[index];
                            possiblePositions.RemoveAt(index);

                            if (HasEmptyFloorAt(cell.X + 1, cell.Y) && HasEmptyFloorAt(cell.X, cell.Y + 1) && HasEmptyFloorAt(cell.X + 1, cell.Y + 1))
                            {
                                SetTilesAt(cell.X, cell.Y, 1, 1, 2, 2, RandomFamilyTileId.Monster, RandomSpecificTileId.OrcWarlord, DungeonGeneratorDirectionId.Unknown, false, null);
                                // Takes the warlord's other three cells out of the candidate list
                                // so that no guard lands on them. These removals only take effect
                                // if GridCell values with equal coordinates compare equal.
                                possiblePositions.Remove(new DarkQuestSilverlight.GridCell(cell.X + 1, cell.Y));
                                possiblePositions.Remove(new DarkQuestSilverlight.GridCell(cell.X, cell.Y + 1));
                                possiblePositions.Remove(new DarkQuestSilverlight.GridCell(cell.X + 1, cell.Y + 1));
                                break;
                            }
                        }

                        ids = new RandomSpecificTileId[] { RandomSpecificTileId.Orc, RandomSpecificTileId.OrcElite, RandomSpecificTileId.OrcMage };

                        // One guard is placed per seven remaining candidate cells, using integer
                        // division: 30 cells left gives 4 guards, and fewer than 7 gives none.
                        int mobCount = possiblePositions.Count / 7;
                        for (int j = 0; j < mobCount; j++)
                        {
                            if (possiblePositions.Count == 0)
                            {
                                break;
                            }
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            DarkQuestSilverlight.GridCell cell = possiblePositions[index];
                            possiblePositions.RemoveAt(index);
                            SetTilesAt(cell.X, cell.Y, 1, 1, 1, 1, RandomFamilyTileId.Monster, ids[RandomRange(0, ids.Length - 1)], DungeonGeneratorDirectionId.Unknown, false);
                        }
                    }
                    else if (AreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.Corridor)
                    {
                        // A corridor gets at most one monster, and only when RandomRange(1, 10)
                        // returns 1. The chosen cell is not removed from the list, which is
                        // cleared for the next area anyway.
                        if (possiblePositions.Count > 0 && RandomRange(1, 10) == 1)
                        {
                            RandomSpecificTileId[] ids1 = { RandomSpecificTileId.Goblin, RandomSpecificTileId.GoblinElite, RandomSpecificTileId.Orc, RandomSpecificTileId.OrcElite, RandomSpecificTileId.OrcMage };
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            SetTilesAt(possiblePositions[index].X, possiblePositions[index].Y, 1, 1, 1, 1, RandomFamilyTileId.Monster, ids1[RandomRange(0, ids1.Length - 1)], DungeonGeneratorDirectionId.Unknown, false);
                        }
                    }
                    else if (AreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.Room)
                    {
                        RandomSpecificTileId[] ids1 = null;

                        ids1 = new RandomSpecificTileId[] { RandomSpecificTileId.Goblin, RandomSpecificTileId.GoblinElite, RandomSpecificTileId.Orc, RandomSpecificTileId.OrcElite, RandomSpecificTileId.OrcMage };
                        int mobCount = 0;
                        // Builds a small weighted table whose entries grow with room size. Entries
                        // 1 to 3 are always present, 4 and 5 are added above 5 cells, 6 to 8 above
                        // 10 cells, a second 8 above 15 cells, and 10 above 20 cells. The switch
                        // below turns the drawn entry into a monster-count range.
                        List<int> random = new List<int>();
                        random.Add(1);
                        random.Add(2);
                        random.Add(3);
                        if (possiblePositions.Count > 5)
                        {
                            random.Add(4);
                            random.Add(5);
                        }
                        if (possiblePositions.Count > 10)
                        {
                            random.Add(6);
                            random.Add(7);
                            random.Add(8);
                        }
                        if (possiblePositions.Count > 15)
                        {
                            random.Add(8);
                        }
                        if (possiblePositions.Count > 20)
                        {
                            random.Add(10);
                        }

                        // Example: with 12 candidate cells the table holds 1 to 8. The index is
                        // drawn between 1 and 7; index 6 picks entry 7, which gives RandomRange(2,
                        // 3) monsters.
                        int randIndex = RandomRange(1, random.Count - 1);

                        switch (random[randIndex])
                        {
                            case 1:
                            case 2:
                                mobCount = 0;
                                break;
                            case 3:
                                mobCount = RandomRange(0, 1);
                                break;
                            case 4:
                            case 5:
                                mobCount = RandomRange(1, 2);
                                break;
                            case 6:
                            case 7:
                            case 8:
                                mobCount = RandomRange(2, 3);
                                break;
                            case 9:
                                mobCount = RandomRange(3, 6);
                                break;
                            case 10:
                                mobCount = RandomRange(5, 10);
                                break;
                        }
                        // Each chosen cell is removed before placing, so two monsters never share
                        // a cell. The loop stops early if the room runs out of candidates.
                        for (int j = 0; j < mobCount; j++)
                        {
                            if (possiblePositions.Count == 0)
                            {
                                break;
                            }
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            DarkQuestSilverlight.GridCell cell = possiblePositions[index];
                            possiblePositions.RemoveAt(index);
                            SetTilesAt(cell.X, cell.Y, 1, 1, 1, 1, RandomFamilyTileId.Monster, ids1[RandomRange(0, ids1.Length - 1)], DungeonGeneratorDirectionId.Unknown, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Boss rooms get a 3x3 big table near the middle of their box. Normal rooms have a
        /// one-in-two chance of a 2x2 small table. Corridors get a barrel in each floor cell that
        /// is walled on three sides.
        /// </summary>
        private void GenerateFurniture()
        {
            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                if (AreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.BigBossRoom)
                {
                    // Centres the table with integer division. Example: a 7-wide floor gives a box
                    // of width 9 and an offset of 3, so the table covers floor columns 2 to 4 of 0
                    // to 6. An 8-wide floor also gives an offset of 3 and sits half a cell off
                    // centre.
                    SetTilesAt(AreaBoundingBoxes[i].X + (AreaBoundingBoxes[i].Width - 3) / 2, AreaBoundingBoxes[i].Y + (AreaBoundingBoxes[i].Height - 3) / 2, 1, 1, 3, 3, RandomFamilyTileId.BigTable, RandomSpecificTileId.None, DungeonGeneratorDirectionId.Unknown, false);
                }
                else if (AreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.Room)
                {
                    List<DarkQuestSilverlight.GridCell> possiblePositions = new List<DarkQuestSilverlight.GridCell>();

                    int tableCount = 0;
                    // tableCount ends up 0 or 1; it is 1 when RandomRange(1, 2) returns 1.
                    int randValue = RandomRange(1, 2);
                    if (randValue == 1) tableCount++;
                                        
                    if (tableCount > 0)
                    {
                        for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                        {
                            for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                            {
                                // A top-left cell qualifies when all four table cells are empty
                                // floor and the 4x4 area starting one cell up and left holds no
                                // door or corridor entry or exit. That 4x4 area is the table plus
                                // a one-cell margin, which keeps tables from blocking doorways.
                                if (!HasObjectInArea(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j - 1, 4, 4, RandomFamilyTileId.Door)
                                    && !HasCorridorEntryExitInArea(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j - 1, 4, 4)
                                    && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j)
                                    && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j)
                                    && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + 1 + j)
                                    && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j + 1))
                                {
                                    possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                                }
                            }
                        }

                        for (int j = 0; j < tableCount; j++)
                        {
                            if (possiblePositions.Count == 0)
                            {
                                break;
                            }
                            // Picked positions are removed, though with at most one table per room
                            // this only matters if tableCount is raised.
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            SetTilesAt(possiblePositions[index].X, possiblePositions[index].Y, 1, 1, 2, 2, RandomFamilyTileId.SmallTable, RandomSpecificTileId.None, DungeonGeneratorDirectionId.Unknown, false);
                            possiblePositions.RemoveAt(index);
                        }
                    }
                }
                else if (AreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.Corridor)
                {
                    // Each test puts a barrel on a corridor floor cell walled on three sides. The
                    // four tests cover dead ends that open downward, upward, to the right and to
                    // the left, in that order.
                    for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                    {
                        for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                        {
                            if (HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Floor) 
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j - 1, RandomFamilyTileId.Wall))
                            {
                                SetTilesAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, 1, 1, RandomFamilyTileId.Barrel, false);
                            }
                            if (HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Floor)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j + 1, RandomFamilyTileId.Wall))
                            {
                                SetTilesAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, 1, 1, RandomFamilyTileId.Barrel, false);
                            }
                            if (HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Floor)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j - 1, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j + 1, RandomFamilyTileId.Wall))
                            {
                                SetTilesAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, 1, 1, RandomFamilyTileId.Barrel, false);
                            }
                            if (HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Floor)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j - 1, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall)
                                && HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j + 1, RandomFamilyTileId.Wall))
                            {
                                SetTilesAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, 1, 1, RandomFamilyTileId.Barrel, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places 0 to 2 chests in each normal room, then a possible skeleton corpse in each area
        /// other than exit rooms and corridors.
        /// </summary>
        private void GenerateTreasures()
        {
            List<DarkQuestSilverlight.GridCell> possiblePositions = new List<DarkQuestSilverlight.GridCell>();

            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                if (AreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.Room)
                {
                    possiblePositions.Clear();

                    int treasureCount = 0;
                    // Two independent rolls decide the chest count: one in four for the first
                    // chest and one in eight for the second, so two chests in one room is
                    // uncommon.
                    if (RandomRange(1, 4) == 1) treasureCount++;
                    if (RandomRange(1, 8) == 1) treasureCount++;

                    if (treasureCount > 0)
                    {
                        for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                        {
                            for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                            {
                                // A chest cell must be empty floor with no door or corridor entry
                                // or exit in the 3x3 around it. It must also be either a corner
                                // spot accepted by IsInCornerAndSurroundedByEmptyFloors, or
                                // against one wall with the three cells on the opposite side
                                // empty. Example: a wall at x + 1 with empty floor at x - 1 in
                                // rows y - 1, y and y + 1.
                                if (HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j)
                                    && !HasObjectInArea(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j - 1, 3, 3, RandomFamilyTileId.Door)
                                    && !HasCorridorEntryExitInArea(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j - 1, 3, 3)
                                    && (IsInCornerAndSurroundedByEmptyFloors(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j)
                                    || (HasTileTypeAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j + 1) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j - 1))
                                    || (HasTileTypeAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j + 1) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j - 1))
                                    || (HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j + 1, RandomFamilyTileId.Wall) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j - 1) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j - 1) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j - 1))
                                    || (HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j - 1, RandomFamilyTileId.Wall) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j + 1) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j + 1) && HasEmptyFloorAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j + 1)))
                                    )
                                {
                                    possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                                }
                            }
                        }

                        for (int j = 0; j < treasureCount; j++)
                        {
                            if (possiblePositions.Count == 0)
                            {
                                break;
                            }
                            // Used positions are removed, so a room's two chests never share a
                            // cell; adjacent candidate cells can still both receive one.
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            SetTilesAt(possiblePositions[index].X, possiblePositions[index].Y, 1, 1, RandomFamilyTileId.Chest, false);
                            possiblePositions.RemoveAt(index);
                        }
                    }
                }
            }

            // skeletons
            possiblePositions.Clear();
            // Skeletons are considered in all areas except exit rooms and corridors, which
            // includes the start room, the boss room and attached rooms. Each area has a
            // one-in-four chance of one 2x2 corpse.
            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                if (AreaBoundingBoxes[i].TypeId != RandomDungeonAreaTypeId.ExitRoom && AreaBoundingBoxes[i].TypeId != RandomDungeonAreaTypeId.Corridor)
                {
                    possiblePositions.Clear();

                    int skeletonCount = 0;
                    if (RandomRange(1, 4) == 1) skeletonCount++;

                    if (skeletonCount > 0)
                    {
                        for (int y = 0; y < AreaBoundingBoxes[i].Height; y++)
                        {
                            for (int x = 0; x < AreaBoundingBoxes[i].Width; x++)
                            {
                                // A cell qualifies as the top-left of a 2x2 block when all four of
                                // its cells pass HasEmptyFloorAt.
                                if (HasEmptyFloorAt(AreaBoundingBoxes[i].X + x, AreaBoundingBoxes[i].Y + y)
                                    && HasEmptyFloorAt(AreaBoundingBoxes[i].X + x + 1, AreaBoundingBoxes[i].Y + y)
                                    && HasEmptyFloorAt(AreaBoundingBoxes[i].X + x + 1, AreaBoundingBoxes[i].Y + y + 1)
                                    && HasEmptyFloorAt(AreaBoundingBoxes[i].X + x, AreaBoundingBoxes[i].Y + y + 1))
                                {
                                    possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + x, AreaBoundingBoxes[i].Y + y));
                                }
                            }
                        }

                        for (int j = 0; j < skeletonCount; j++)
                        {
                            if (possiblePositions.Count == 0)
                            {
                                break;
                            }
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            SetTilesAt(possiblePositions[index].X, possiblePositions[index].Y, 1, 1, 2, 2, RandomFamilyTileId.SkeletonCorpse, RandomSpecificTileId.None, DungeonGeneratorDirectionId.Unknown, false);
                            possiblePositions.RemoveAt(index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives every chest an open script followed by several coin drops and every barrel a break
        /// script. It then appends DropLuckyStar to up to three different chests or barrels chosen
        /// at random. Earlier ScriptRefs on those tiles are replaced, so it must run after every
        /// chest and barrel has been placed.
        /// </summary>
        private void GenerateScripts()
        {
            // lucky stars! have 3 in the game
            List<RandomDungeonTileObject> treasures = new List<RandomDungeonTileObject>();
            for (int i = 0; i < SingleTiles.Count; i++)
            {
                if (SingleTiles[i].Id == RandomFamilyTileId.Chest)
                {
                    // Every chest gets its own coin count from RandomRange(3, 7), and each coin
                    // adds one DropCoinsOnGround entry after OpenChestManualDrops.
                    int coinCount = RandomRange(3, 7);
                    SingleTiles[i].ScriptRefs = new List<string>();
                    SingleTiles[i].ScriptRefs.Add("OpenChestManualDrops");
                    for (int j = 0; j < coinCount; j++)
                    {
                        SingleTiles[i].ScriptRefs.Add("DropCoinsOnGround");
                    }
                    treasures.Add(SingleTiles[i]);
                }
                else if (SingleTiles[i].Id == RandomFamilyTileId.Barrel)
                {
                    // Barrels are also lucky-star candidates and are added alongside chests, so
                    // stars can come from either kind.
                    treasures.Add(SingleTiles[i]);
                    SingleTiles[i].ScriptRefs = new List<string>();
                    SingleTiles[i].ScriptRefs.Add("BreakBarrel");
                }
            }

            // Each chosen object is removed from the candidates, which keeps the three stars on
            // different objects. With fewer than three chests and barrels the method returns as
            // soon as the list is empty.
            for (int i = 0; i < 3; i++)
            {
                if (treasures.Count == 0)
                {
                    return;
                }

                // ScriptRefs is never null here because the loop above created it for every
                // candidate.
                RandomDungeonTileObject tile = treasures[RandomRange(0, treasures.Count - 1)];

                treasures.Remove(tile);
                tile.ScriptRefs.Add("DropLuckyStar");
            }
        }

        /// <summary>
        /// Works in three steps. Each area first gets at most one torch on a wall cell that borders
        /// empty floor and has no door in its 3x3 neighbourhood. Then debris covers about 30
        /// percent of each area's plain floor cells. Finally, extra debris covers about 10 percent
        /// of the plain floor cells gathered across all areas.
        /// </summary>
        private void GenerateDebris()
        {
            List<DarkQuestSilverlight.GridCell> possiblePositions = new List<DarkQuestSilverlight.GridCell>();

            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                // torches on the walls
                possiblePositions.Clear();
                for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                {
                    for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                    {
                        // Scans the 3x3 block around the cell, including the cell itself, for any
                        // door; breaking out of the row loop stops the scan once one is found.
                        bool isIllegal = false;
                        for (int y = -1; y <= 1; y++)
                        {
                            for (int x = -1; x <= 1; x++)
                            {
                                if (HasTileTypeAt(AreaBoundingBoxes[i].X + x + k, AreaBoundingBoxes[i].Y + y + j, RandomFamilyTileId.Door))
                                {
                                    isIllegal = true;
                                }
                            }
                            if (isIllegal)
                            {
                                break;
                            }
                        }

                        // A torch spot is a wall cell with empty floor on at least one orthogonal
                        // side, so the torch has a floor to face during export.
                        if (!isIllegal && HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Wall))
                        {
                            if (HasEmptyFloorAt(AreaBoundingBoxes[i].X + k - 1, AreaBoundingBoxes[i].Y + j)
                                || HasEmptyFloorAt(AreaBoundingBoxes[i].X + k + 1, AreaBoundingBoxes[i].Y + j)
                                || HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j + 1)
                                || HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j - 1))
                            {
                                possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            }
                        }
                    }
                }

                // Draws one candidate per area. Areas with no qualifying wall get no torch.
                if (possiblePositions.Count > 0)
                {
                    int randomPos = RandomRange(0, possiblePositions.Count - 1);
                    SetTilesAt(possiblePositions[randomPos].X, possiblePositions[randomPos].Y, 1, 1, 1, 1, RandomFamilyTileId.Torch, RandomSpecificTileId.None, DungeonGeneratorDirectionId.Unknown, false);
                }
            }

            // possiblePositions1 gathers the plain floor cells of every area for the extra pass,
            // while possiblePositions is refilled per area.
            List<DarkQuestSilverlight.GridCell> possiblePositions1 = new List<DarkQuestSilverlight.GridCell>();
            RandomSpecificTileId[] debrisIds = { RandomSpecificTileId.Debris1, RandomSpecificTileId.Debris2, RandomSpecificTileId.Debris3, RandomSpecificTileId.Debris4, RandomSpecificTileId.Debris5, RandomSpecificTileId.Debris6, RandomSpecificTileId.Debris7, RandomSpecificTileId.Debris8, RandomSpecificTileId.Debris9, RandomSpecificTileId.Debris10 };
            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                possiblePositions.Clear();
                for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                {
                    for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                    {
                        // Only cells matched as family Floor with specific DungeonFloor qualify,
                        // so door openings (DoorFloor) and trigger plates (FloorPush1) get no
                        // debris.
                        if (HasTileTypeAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j, RandomFamilyTileId.Floor, RandomSpecificTileId.DungeonFloor))
                        {
                            possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            possiblePositions1.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                        }
                    }
                }

                // Example: an area with 20 plain floor cells gets Percent(20, 30), about six
                // pieces. Each piece uses a random debris id and a cell taken from the area list.
                int rockCount = DarkQuestSilverlight.AppHelpers.Percent(possiblePositions.Count, 30);
                for (int j = 0; j < rockCount; j++)
                {
                    if (possiblePositions.Count == 0)
                    {
                        break;
                    }

                    RandomSpecificTileId debriId = debrisIds[RandomRange(0, debrisIds.Length - 1)];

                    int index = RandomRange(0, possiblePositions.Count - 1);
                    SetTilesAt(possiblePositions[index].X, possiblePositions[index].Y, 1, 1, 1, 1, RandomFamilyTileId.Debris, debriId, DungeonGeneratorDirectionId.Unknown, false);
                    possiblePositions.RemoveAt(index);
                }
            }

            // extra debris
            int extraCount = DarkQuestSilverlight.AppHelpers.Percent(possiblePositions1.Count, 10);
            // The extra pass draws from possiblePositions1, which the per-area pass did not
            // shrink, so its cells can include ones that already received debris.
            for (int j = 0; j < extraCount; j++)
            {
                if (possiblePositions1.Count == 0)
                {
                    break;
                }

                RandomSpecificTileId debriId = debrisIds[RandomRange(0, debrisIds.Length - 1)];

                int index = RandomRange(0, possiblePositions1.Count - 1);
                SetTilesAt(possiblePositions1[index].X, possiblePositions1[index].Y, 1, 1, 1, 1, RandomFamilyTileId.Debris, debriId, DungeonGeneratorDirectionId.Unknown, false);
                possiblePositions1.RemoveAt(index);
            }
        }

        /// <summary>
        /// Adds side rooms to existing areas through new single-cell doors. Boss and exit rooms
        /// never get one, and rooms added here are not candidates themselves, so side rooms never
        /// branch further. Each side room is built with hasExit false, so it has no onward exit.
        /// </summary>
        private void GenerateAttachedRooms()
        {
            List<RandomDungeonLinkedRoomConnectionPoint> nextConnectionPoints = new List<RandomDungeonLinkedRoomConnectionPoint>();
            List<RandomDungeonAreaBoundingBox> tempBoundingBoxes = new List<RandomDungeonAreaBoundingBox>();
            // Works on a snapshot because BuildEnclosedSpace appends new boxes to
            // AreaBoundingBoxes during the loop; the snapshot keeps new side rooms out of the
            // candidates.
            List<RandomDungeonAreaBoundingBox> copyOfAreaBoundingBoxes = new List<RandomDungeonAreaBoundingBox>(AreaBoundingBoxes);

            for (int i = 0; i < copyOfAreaBoundingBoxes.Count; i++)
            {
                if (copyOfAreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.BigBossRoom || copyOfAreaBoundingBoxes[i].TypeId == RandomDungeonAreaTypeId.ExitRoom)
                {
                    tempBoundingBoxes.Add(copyOfAreaBoundingBoxes[i]);
                }
            }
            for (int i = 0; i < tempBoundingBoxes.Count; i++)
            {
                copyOfAreaBoundingBoxes.Remove(tempBoundingBoxes[i]);
            }

            int ratio = Settings.AttachedRoomRatio;
            // The attempt count is a percentage of all areas, boss and exit rooms included.
            // Example: 10 areas with AttachedRoomRatio 30 give about 3 attempts, and the loop also
            // stops when the candidates run out.
            int totaTaltRooms = DarkQuestSilverlight.AppHelpers.Percent(AreaBoundingBoxes.Count, ratio);
            for (int i = 0; i < totaTaltRooms && copyOfAreaBoundingBoxes.Count > 0; i++)
            {
                // Each attempt removes a random box from the snapshot whether or not a side room
                // fits, so an area gets at most one side room.
                int indexBox = RandomRange(0, copyOfAreaBoundingBoxes.Count - 1);
                RandomDungeonAreaBoundingBox boundingBox = copyOfAreaBoundingBoxes[indexBox];
                copyOfAreaBoundingBoxes.RemoveAt(indexBox);

                nextConnectionPoints.Clear();
                for (int j = 0; j < boundingBox.Height; j++)
                {
                    for (int k = 0; k < boundingBox.Width; k++)
                    {
                        // A wall cell can take a side door only if no door lies in the 3x3 around
                        // it. This keeps new doors from touching existing ones.
                        if (!HasObjectInArea(boundingBox.X + k - 1, boundingBox.Y + j - 1, 3, 3, RandomFamilyTileId.Door))
                        {
                            // The direction names the side away from the floor: floor to the right
                            // (x + 1) makes a Left exit, floor to the left makes a Right exit, and
                            // so on. Only the first matching side is used for each cell.
                            if (HasTileTypeAt(boundingBox.X + k, boundingBox.Y + j, RandomFamilyTileId.Wall) && HasTileTypeAt(boundingBox.X + k + 1, boundingBox.Y + j, RandomFamilyTileId.Floor))
                            {
                                // door on the left
                                nextConnectionPoints.Add(new RandomDungeonLinkedRoomConnectionPoint() { X = boundingBox.X + k, Y = boundingBox.Y + j, Width = 1, Height = 1, Direction = DungeonGeneratorDirectionId.Left, DungeonDepth = boundingBox.DungeonDepth });
                            }
                            else if (HasTileTypeAt(boundingBox.X + k, boundingBox.Y + j, RandomFamilyTileId.Wall) && HasTileTypeAt(boundingBox.X + k - 1, boundingBox.Y + j, RandomFamilyTileId.Floor))
                            {
                                // door to the right
                                nextConnectionPoints.Add(new RandomDungeonLinkedRoomConnectionPoint() { X = boundingBox.X + k, Y = boundingBox.Y + j, Width = 1, Height = 1, Direction = DungeonGeneratorDirectionId.Right, DungeonDepth = boundingBox.DungeonDepth });
                            }
                            else if (HasTileTypeAt(boundingBox.X + k, boundingBox.Y + j, RandomFamilyTileId.Wall) && HasTileTypeAt(boundingBox.X + k, boundingBox.Y + j + 1, RandomFamilyTileId.Floor))
                            {
                                // door to the top
                                nextConnectionPoints.Add(new RandomDungeonLinkedRoomConnectionPoint() { X = boundingBox.X + k, Y = boundingBox.Y + j, Width = 1, Height = 1, Direction = DungeonGeneratorDirectionId.Top, DungeonDepth = boundingBox.DungeonDepth });
                            }
                            else if (HasTileTypeAt(boundingBox.X + k, boundingBox.Y + j, RandomFamilyTileId.Wall) && HasTileTypeAt(boundingBox.X + k, boundingBox.Y + j - 1, RandomFamilyTileId.Floor))
                            {
                                // door at the bottom
                                nextConnectionPoints.Add(new RandomDungeonLinkedRoomConnectionPoint() { X = boundingBox.X + k, Y = boundingBox.Y + j, Width = 1, Height = 1, Direction = DungeonGeneratorDirectionId.Bottom, DungeonDepth = boundingBox.DungeonDepth });
                            }
                        }
                    }
                }

                // Candidate doors are tried in random order until one leads to a free spot. Each
                // candidate keeps the depth of its box, so one taken from a depth-1 area gets
                // exit-room size and type when HasExitRoom is set. That is because
                // GenerateNextEnclosedSpace checks that case before the attached-room sizes.
                while (nextConnectionPoints.Count > 0)
                {
                    // get a random door
                    int randomIndex = RandomRange(0, nextConnectionPoints.Count - 1);
                    RandomDungeonLinkedRoomConnectionPoint nextConnectionPoint = nextConnectionPoints[randomIndex];
                    nextConnectionPoints.RemoveAt(randomIndex);

                    // On success, BuildEnclosedSpace immediately uses the NextEnclosedSpace fields
                    // this call has just filled. With hasExit false it prepares no exit and
                    // returns null, and that result is ignored here.
                    if (GenerateNextEnclosedSpace(nextConnectionPoint, nextConnectionPoint.DungeonDepth, false, true))
                    {
                        BuildEnclosedSpace(nextConnectionPoint, NextEnclosedSpaceX, NextEnclosedSpaceY, NextEnclosedSpaceWidth, NextEnclosedSpaceHeight, nextConnectionPoint.DungeonDepth, false, true);

                        // LeadsToAttachedRoom is what GenerateDoorTriggers looks for. The floor
                        // and door set just below pass this connection point along, so their
                        // ConnectionPoint can be checked later.
                        nextConnectionPoint.LeadsToAttachedRoom = true;

                        // The wall cell is cleared and rebuilt as a DoorFloor with a Door on top,
                        // both facing the exit direction. The break ends the search after the
                        // first side room built for this area.
                        ClearTilesAt(nextConnectionPoint.X, nextConnectionPoint.Y, nextConnectionPoint.Width, nextConnectionPoint.Height);
                        SetTilesAt(nextConnectionPoint.X, nextConnectionPoint.Y, nextConnectionPoint.Width, nextConnectionPoint.Height, 1, 1, RandomFamilyTileId.Floor, RandomSpecificTileId.DoorFloor, nextConnectionPoint.Direction, false, nextConnectionPoint);
                        SetTilesAt(nextConnectionPoint.X, nextConnectionPoint.Y, 1, 1, nextConnectionPoint.Width, nextConnectionPoint.Height, RandomFamilyTileId.Door, RandomSpecificTileId.None, nextConnectionPoint.Direction, false, nextConnectionPoint);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Pools empty floor cells from every area except start and exit rooms into one list, then
        /// turns Percent(pool size, TrapsRatio) randomly chosen cells into spear traps, never using
        /// a cell twice.
        /// </summary>
        private void GenerateTraps()
        {
            List<DarkQuestSilverlight.GridCell> possiblePositions = new List<DarkQuestSilverlight.GridCell>();

            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                // The list is not cleared between areas, so the trap count depends on the
                // dungeon's total free floor rather than on any single room.
                if (AreaBoundingBoxes[i].TypeId != RandomDungeonAreaTypeId.StartRoom && AreaBoundingBoxes[i].TypeId != RandomDungeonAreaTypeId.ExitRoom)
                {
                    for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                    {
                        for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                        {
                            if (HasEmptyFloorAt(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j))
                            {
                                possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            }
                        }
                    }
                }
            }

            // Example: 200 free cells with TrapsRatio 5 give about 10 traps. The loop also stops
            // early if the pool empties.
            int trapCount = DarkQuestSilverlight.AppHelpers.Percent(possiblePositions.Count, Settings.TrapsRatio);

            for (int j = 0; j < trapCount; j++)
            {
                if (possiblePositions.Count == 0)
                {
                    break;
                }

                int index = RandomRange(0, possiblePositions.Count - 1);
                DarkQuestSilverlight.GridCell cell = possiblePositions[index];
                possiblePositions.RemoveAt(index);
                SetTilesAt(cell.X, cell.Y, 1, 1, 1, 1, RandomFamilyTileId.SpearTrap, RandomSpecificTileId.None, DungeonGeneratorDirectionId.Unknown, false);
            }
        }

        /// <summary>
        /// Cuts some wall corners diagonally. A candidate is a wall cell with walls (not doors) on
        /// two orthogonal sides, empty floor on the diagonal between them, and empty floor one step
        /// further along that diagonal. A chosen candidate loses its corner wall, and the diagonal
        /// floor cell becomes a wall instead.
        /// </summary>
        private void GenerateExtraWalls()
        {
            List<DarkQuestSilverlight.GridCell> possiblePositions = new List<DarkQuestSilverlight.GridCell>();
            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                {
                    for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                    {
                        int x = AreaBoundingBoxes[i].X + k;
                        int y = AreaBoundingBoxes[i].Y + j;

                        // Candidates are found across every area box; the four tests below cover
                        // the four diagonal orientations, and only the first match is recorded.
                        if (HasTileTypeAt(x, y, RandomFamilyTileId.Wall))
                        {
                            // Example: a wall at (10,10) with walls at (9,10) and (10,11), floor
                            // at (9,11) and floor at (8,12) qualifies. Later the wall at (10,10)
                            // is cleared and (9,11) becomes a wall.
                            if (HasEmptyFloorAt(x - 1, y + 1) && HasTileTypeAt(x - 1, y, RandomFamilyTileId.Wall) && !HasTileTypeAt(x - 1, y, RandomFamilyTileId.Door) && HasTileTypeAt(x, y + 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(x, y + 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(x - 2, y + 2))
                            {
                                possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            }
                            else if (HasEmptyFloorAt(x + 1, y + 1) && HasTileTypeAt(x + 1, y, RandomFamilyTileId.Wall) && !HasTileTypeAt(x + 1, y, RandomFamilyTileId.Door) && HasTileTypeAt(x, y + 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(x, y + 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(x + 2, y + 2))
                            {
                                possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            }
                            else if (HasEmptyFloorAt(x + 1, y - 1) && HasTileTypeAt(x + 1, y, RandomFamilyTileId.Wall) && !HasTileTypeAt(x + 1, y, RandomFamilyTileId.Door) && HasTileTypeAt(x, y - 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(x, y - 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(x + 2, y - 2))
                            {
                                possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            }
                            else if (HasEmptyFloorAt(x - 1, y - 1) && HasTileTypeAt(x - 1, y, RandomFamilyTileId.Wall) && !HasTileTypeAt(x - 1, y, RandomFamilyTileId.Door) && HasTileTypeAt(x, y - 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(x, y - 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(x - 2, y - 2))
                            {
                                possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                            }
                        }
                    }
                }
            }

            // Between 15 and 40 percent of the candidates, a share drawn once per dungeon, are
            // processed.
            int totalWalls = DarkQuestSilverlight.AppHelpers.Percent(possiblePositions.Count, RandomRange(15, 40));
            while (totalWalls > 0 && possiblePositions.Count > 0)
            {
                int index = RandomRange(0, possiblePositions.Count - 1);
                DarkQuestSilverlight.GridCell cell = possiblePositions[index];
                possiblePositions.RemoveAt(index);
                totalWalls--;

                // Each orientation is tested again against the current tiles, because earlier
                // changes in this loop may have turned its neighbours into floor or wall. The four
                // tests are independent, so more than one can apply to the same cell.
                if (HasEmptyFloorAt(cell.X - 1, cell.Y + 1) && HasTileTypeAt(cell.X - 1, cell.Y, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X - 1, cell.Y, RandomFamilyTileId.Door) && HasTileTypeAt(cell.X, cell.Y + 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X, cell.Y + 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(cell.X - 2, cell.Y + 2))
                {
                    ClearTilesAt(cell.X, cell.Y, 1, 1);
                    ClearTilesAt(cell.X - 1, cell.Y + 1, 1, 1);
                    SetTilesAt(cell.X - 1, cell.Y + 1, 1, 1, 1, 1, RandomFamilyTileId.Wall, false);
                }
                if (HasEmptyFloorAt(cell.X + 1, cell.Y + 1) && HasTileTypeAt(cell.X + 1, cell.Y, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X + 1, cell.Y, RandomFamilyTileId.Door) && HasTileTypeAt(cell.X, cell.Y + 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X, cell.Y + 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(cell.X + 2, cell.Y + 2))
                {
                    ClearTilesAt(cell.X, cell.Y, 1, 1);
                    ClearTilesAt(cell.X + 1, cell.Y + 1, 1, 1);
                    SetTilesAt(cell.X + 1, cell.Y + 1, 1, 1, RandomFamilyTileId.Wall, false);
                }
                if (HasEmptyFloorAt(cell.X + 1, cell.Y - 1) && HasTileTypeAt(cell.X + 1, cell.Y, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X + 1, cell.Y, RandomFamilyTileId.Door) && HasTileTypeAt(cell.X, cell.Y - 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X, cell.Y - 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(cell.X + 2, cell.Y - 2))
                {
                    ClearTilesAt(cell.X, cell.Y, 1, 1);
                    ClearTilesAt(cell.X + 1, cell.Y - 1, 1, 1);
                    SetTilesAt(cell.X + 1, cell.Y - 1, 1, 1, RandomFamilyTileId.Wall, false);
                }
                if (HasEmptyFloorAt(cell.X - 1, cell.Y - 1) && HasTileTypeAt(cell.X - 1, cell.Y, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X - 1, cell.Y, RandomFamilyTileId.Door) && HasTileTypeAt(cell.X, cell.Y - 1, RandomFamilyTileId.Wall) && !HasTileTypeAt(cell.X, cell.Y - 1, RandomFamilyTileId.Door) && HasEmptyFloorAt(cell.X - 2, cell.Y - 2))
                {
                    ClearTilesAt(cell.X, cell.Y, 1, 1);
                    ClearTilesAt(cell.X - 1, cell.Y - 1, 1, 1);
                    SetTilesAt(cell.X - 1, cell.Y - 1, 1, 1, RandomFamilyTileId.Wall, false);
                }
            }
        }

        /// <summary>
        /// In each area that has at least one single-cell door into a side room and at least one
        /// two-cell door, there is a 40 percent chance that a random two-cell door is locked behind
        /// a pressure plate. The plate goes inside the side room behind one of those single-cell
        /// doors.
        /// </summary>
        private void GenerateDoorTriggers()
        {
            List<RandomDungeonTileObject> normalDoors = new List<RandomDungeonTileObject>();
            List<RandomDungeonTileObject> doorCandidates = new List<RandomDungeonTileObject>();

            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                normalDoors.Clear();
                doorCandidates.Clear();

                for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                {
                    for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                    {
                        List<RandomDungeonTileObject> data = null;
                        // Doors are found through TilesPerCell for each cell of the box. A
                        // two-cell door appears under both of its cells, so it can be listed twice
                        // and is then more likely to be picked.
                        if (TilesPerCell.TryGetValue(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j), out data))
                        {
                            for (int d = 0; d < data.Count; d++)
                            {
                                if (data[d].Id == RandomFamilyTileId.Door)
                                {
                                    // Two-cell doors come from exits whose
                                    // CalculatedRandomDoorSize was 2 and are the only possible
                                    // trigger targets.
                                    if (data[d].Width == 2 || data[d].Height == 2)
                                    {
                                        doorCandidates.Add(data[d]);
                                    }
                                }
                                // Only single-cell doors whose connection point was marked
                                // LeadsToAttachedRoom by GenerateAttachedRooms can be the source
                                // side.
                                if (data[d].Id == RandomFamilyTileId.Door && data[d].Width == 1 && data[d].Height == 1 && data[d].ConnectionPoint != null && data[d].ConnectionPoint.LeadsToAttachedRoom)
                                {
                                    normalDoors.Add(data[d]);
                                }
                            }
                        }
                    }
                }

                // RandomRange(1, 100) above 60 means values 61 to 100, which gives the 40 percent
                // chance.
                if (normalDoors.Count > 0 && doorCandidates.Count > 0 && RandomRange(1, 100) > 60)
                {
                    // If an area has several side-room doors, one is picked at random to hold the
                    // trigger.
                    RandomDungeonTileObject source = normalDoors[RandomRange(0, normalDoors.Count - 1)];

                    DarkQuestSilverlight.GridCell doorSource = new DarkQuestSilverlight.GridCell(source.X, source.Y);
                    // Steps one cell from the door in its direction, which lands on the entry cell
                    // BuildEnclosedSpace carved. That cell lies in the side room's bounding box.
                    // Example: a Left door at (20,15) gives (19,15).
                    if (source.RoomDirection == DungeonGeneratorDirectionId.Top)
                    {
                        doorSource.Y = doorSource.Y - 1;
                    }
                    if (source.RoomDirection == DungeonGeneratorDirectionId.Bottom)
                    {
                        doorSource.Y = doorSource.Y + 1;
                    }
                    if (source.RoomDirection == DungeonGeneratorDirectionId.Left)
                    {
                        doorSource.X = doorSource.X - 1;
                    }
                    if (source.RoomDirection == DungeonGeneratorDirectionId.Right)
                    {
                        doorSource.X = doorSource.X + 1;
                    }

                    RandomDungeonAreaBoundingBox foundArea = null;
                    // Finds the first area whose bounding box contains doorSource. Areas do not
                    // overlap, so this is the side room.
                    for (int j = 0; j < AreaBoundingBoxes.Count; j++)
                    {
                        for (int k = 0; k < AreaBoundingBoxes[j].Height; k++)
                        {
                            for (int l = 0; l < AreaBoundingBoxes[j].Width; l++)
                            {
                                if (doorSource.X >= AreaBoundingBoxes[j].X && doorSource.X < AreaBoundingBoxes[j].X + AreaBoundingBoxes[j].Width
                                    && doorSource.Y >= AreaBoundingBoxes[j].Y && doorSource.Y < AreaBoundingBoxes[j].Y + AreaBoundingBoxes[j].Height)
                                {
                                    foundArea = AreaBoundingBoxes[j];
                                    break;
                                }
                            }
                            if (foundArea != null)
                            {
                                break;
                            }
                        }
                        if (foundArea != null)
                        {
                            break;
                        }
                    }

                    if (foundArea != null)
                    {
                        // Any empty floor cell of the side room can hold the plate; with none, the
                        // area gets no trigger.
                        List<DarkQuestSilverlight.GridCell> possibleTriggers = new List<DarkQuestSilverlight.GridCell>();
                        for (int k = 0; k < foundArea.Height; k++)
                        {
                            for (int l = 0; l < foundArea.Width; l++)
                            {
                                if (HasEmptyFloorAt(foundArea.X + l, foundArea.Y + k))
                                {
                                    possibleTriggers.Add(new DarkQuestSilverlight.GridCell(foundArea.X + l, foundArea.Y + k));
                                }
                            }
                        }

                        if (possibleTriggers.Count > 0)
                        {
                            // The target door gets a new ScriptRefs list holding DoorTrigger,
                            // which replaces any refs it had before.
                            RandomDungeonTileObject doorTarget = doorCandidates[RandomRange(0, doorCandidates.Count - 1)];
                            doorTarget.ScriptRefs = new List<string>();
                            doorTarget.ScriptRefs.Add("DoorTrigger");

                            DarkQuestSilverlight.GridCell tile = possibleTriggers[RandomRange(0, possibleTriggers.Count - 1)];
                            // The plate cell is cleared and rebuilt as a FloorPush1 floor, which
                            // export maps to the FloorPush1 object.
                            ClearTilesAt(tile.X, tile.Y, 1, 1);
                            SetTilesAt(tile.X, tile.Y, 1, 1, RandomFamilyTileId.Floor, RandomSpecificTileId.FloorPush1, false);

                            // get real object it overwrote to customize it
                            List<RandomDungeonTileObject> data = null;
                            // The new floor tile is looked up through TilesPerCell to attach
                            // OpenDoorByTrigger and the triggerDoorName variable. That variable
                            // holds the door's Name, the same value ConvertToXmlDungeon writes as
                            // the door's Name pair.
                            if (TilesPerCell.TryGetValue(new DarkQuestSilverlight.GridCell(tile.X, tile.Y), out data))
                            {
                                for (int d = 0; d < data.Count; d++)
                                {
                                    if (data[d].Id == RandomFamilyTileId.Floor && data[d].SpecificId == RandomSpecificTileId.FloorPush1)
                                    {
                                        data[d].ScriptRefs = new List<string>();
                                        data[d].ScriptRefs.Add("OpenDoorByTrigger");
                                        data[d].DynamicVariables = new List<System.Windows.NameValuePair>();
                                        data[d].DynamicVariables.Add(new System.Windows.NameValuePair() { Name = "triggerDoorName", Value = doorTarget.Name });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears every cell inside an area box for which IsSuroundedByWallOrVoid holds. All tests
        /// finish before any cell is cleared, so clearing one cell cannot make its neighbours pass
        /// the test in the same pass.
        /// </summary>
        private void RemoveUnncesaryWalls()
        {
            // to avoid removing while looping items in a collection, put it into a list
            List<DarkQuestSilverlight.GridCell> cellsToRemove = new List<DarkQuestSilverlight.GridCell>();

            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                {
                    for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                    {
                        DarkQuestSilverlight.GridCell cell = new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j);
                        // Boxes include the wall ring, so wall cells are tested along with floor
                        // cells.
                        if (IsSuroundedByWallOrVoid(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j))
                        {
                            cellsToRemove.Add(cell);
                        }
                    }
                }
            }
            // Each listed cell is cleared once per time it was listed. Cells are listed per box,
            // and boxes do not overlap.
            for (int i = 0; i < cellsToRemove.Count; i++)
            {
                ClearTilesAt(cellsToRemove[i].X, cellsToRemove[i].Y, 1, 1);
            }
        }

        /// <summary>
        /// Adds 0 to 2 jammed doors to each area except exit rooms, at cells for which
        /// IsValidPositionForDoor holds. Candidates with a door in the 3x3 around them are skipped.
        /// The doors get direction Unknown, so export derives their angle from the neighbouring
        /// floor.
        /// </summary>
        private void GenerateStuckDoors()
        {
            List<DarkQuestSilverlight.GridCell> possiblePositions = new List<DarkQuestSilverlight.GridCell>();

            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                // Exit rooms are skipped. Every other type, including the start room and side
                // rooms, can get jammed doors.
                if (AreaBoundingBoxes[i].TypeId != RandomDungeonAreaTypeId.ExitRoom)
                {
                    possiblePositions.Clear();

                    int stuckDoorCount = 0;
                    // Two independent rolls decide the count: one in four for the first door and
                    // one in eight for the second.
                    if (RandomRange(1, 4) == 1) stuckDoorCount++;
                    if (RandomRange(1, 8) == 1) stuckDoorCount++;

                    if (stuckDoorCount > 0)
                    {
                        for (int j = 0; j < AreaBoundingBoxes[i].Height; j++)
                        {
                            for (int k = 0; k < AreaBoundingBoxes[i].Width; k++)
                            {
                                // Candidates are gathered only when at least one door is wanted,
                                // which saves the scan for most areas.
                                if (IsValidPositionForDoor(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j))
                                {
                                    possiblePositions.Add(new DarkQuestSilverlight.GridCell(AreaBoundingBoxes[i].X + k, AreaBoundingBoxes[i].Y + j));
                                }
                            }
                        }

                        int doorsPlaced = 0;
                        // Rejected cells are still removed, so the loop ends when enough doors are
                        // placed or the candidates run out.
                        while (doorsPlaced < stuckDoorCount && possiblePositions.Count > 0)
                        {
                            int index = RandomRange(0, possiblePositions.Count - 1);
                            DarkQuestSilverlight.GridCell cell = possiblePositions[index];
                            possiblePositions.RemoveAt(index);

                            // Make sure it doesn't overlap an already existing door... 
                            if (!HasObjectInArea(cell.X - 1, cell.Y - 1, 3, 3, RandomFamilyTileId.Door))
                            {
                                // Placing the door before the next draw means the 3x3 door check
                                // also keeps this area's second door away from the first.
                                SetTilesAt(cell.X, cell.Y, 1, 1, 1, 1, RandomFamilyTileId.Door, RandomSpecificTileId.DoorJammed, DungeonGeneratorDirectionId.Unknown, false);
                                doorsPlaced++;
                            }
                        }
                    }
                }
            }
        }
    

        /// <summary>
        /// Sizes and places the floor rectangle of the area behind a connection point. It stores
        /// the rectangle in the NextEnclosedSpace fields and writes the chosen area type to
        /// nextConnectionPoint.AreaId. It returns true when the rectangle plus its wall ring
        /// overlaps no existing area. On false the fields still hold the rejected rectangle.
        /// </summary>
        private bool GenerateNextEnclosedSpace(RandomDungeonLinkedRoomConnectionPoint nextConnectionPoint, int dungeonDepth, bool hasExit, bool isAttachedRoom)
        {
            // Boss size applies at depth 2 only on the main chain (hasExit) with HasFinalBigBoss
            // set; width and height are each drawn from 7 to 8, so the room need not be square.
            if (dungeonDepth == 2 && Settings.HasFinalBigBoss && hasExit)
            {
                NextEnclosedSpaceWidth = RandomRange(7, 8);
                NextEnclosedSpaceHeight = RandomRange(7, 8);
                nextConnectionPoint.AreaId = RandomDungeonAreaTypeId.BigBossRoom;
            }
            else if (dungeonDepth == 1 && Settings.HasExitRoom)
            {
                // Exit rooms are drawn 3 to 4 cells on each side. This check does not look at
                // hasExit, so side rooms from depth-1 areas take it too.
                NextEnclosedSpaceWidth = RandomRange(3, 4);
                NextEnclosedSpaceHeight = RandomRange(3, 4);
                nextConnectionPoint.AreaId = RandomDungeonAreaTypeId.ExitRoom;
            }
            else
            {
                // Normal rooms use MinRoomSize to MaxroomSize on both axes, and side rooms use the
                // attached-room limits instead.
                int minWidth = Settings.MinRoomSize;
                int minheight = Settings.MinRoomSize;
                int maxWidth = Settings.MaxroomSize;
                int maxHeight = Settings.MaxroomSize;

                if (isAttachedRoom)
                {
                    minWidth = Settings.MinAttachedRoomSize;
                    minheight = Settings.MinAttachedRoomSize;
                    maxWidth = Settings.MaxAttachedRoomSize;
                    maxHeight = Settings.MaxAttachedRoomSize;
                }

                // The room must be at least as long as the door along the side it is entered from:
                // Left and Right doors raise the minimum height, Top and Bottom doors the minimum
                // width. Example: a 2-high Right door with MinRoomSize 1 makes the minimum height
                // 2.
                if (nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Right || nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Left)
                {
                    if (nextConnectionPoint.Height > minheight)
                    {
                        minheight = nextConnectionPoint.Height;
                    }
                }
                else if (nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Top || nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Bottom)
                {
                    if (nextConnectionPoint.Width > minWidth)
                    {
                        minWidth = nextConnectionPoint.Width;
                    }
                }

                // Width and height are drawn separately between their minimum and maximum.
                NextEnclosedSpaceWidth = RandomRange(minWidth, maxWidth);
                NextEnclosedSpaceHeight = RandomRange(minheight, maxHeight);
                nextConnectionPoint.AreaId = RandomDungeonAreaTypeId.Room;
            }

            // The floor is placed so that two cells separate it from the connection point: the
            // door cell and the new area's wall cell, which BuildEnclosedSpace later carves as the
            // entry. Example: a Top door at (63,60) with height 4 gives floor Y 55, floor rows 55
            // to 58 and a wall ring from row 54 to 59.
            NextEnclosedSpaceX = 0;
            NextEnclosedSpaceY = 0;
            if (nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Top)
            {
                NextEnclosedSpaceX = nextConnectionPoint.X;
                NextEnclosedSpaceY = nextConnectionPoint.Y - 1 - NextEnclosedSpaceHeight;
            }
            else if (nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Left)
            {
                NextEnclosedSpaceX = nextConnectionPoint.X - 1 - NextEnclosedSpaceWidth;
                NextEnclosedSpaceY = nextConnectionPoint.Y;
            }
            else if (nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Right)
            {
                NextEnclosedSpaceX = nextConnectionPoint.X + 2;
                NextEnclosedSpaceY = nextConnectionPoint.Y;
            }
            else if (nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Bottom)
            {
                NextEnclosedSpaceX = nextConnectionPoint.X;
                NextEnclosedSpaceY = nextConnectionPoint.Y + 2;
            }

            // The floor is slid sideways by a random amount between 0 and the room length minus
            // the door length, so the door lands somewhere along the room's side.
            if (nextConnectionPoint.AreaId == RandomDungeonAreaTypeId.Room
                || nextConnectionPoint.AreaId == RandomDungeonAreaTypeId.StartRoom
                || nextConnectionPoint.AreaId == RandomDungeonAreaTypeId.ExitRoom
                || nextConnectionPoint.AreaId == RandomDungeonAreaTypeId.BigBossRoom
                )
            {
                // Example: a 5-wide room over a 2-wide Top door at X 63 gets a floor X between 60
                // and 63, so door columns 63 and 64 always lie within the floor columns.
                if (nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Bottom || nextConnectionPoint.Direction == DungeonGeneratorDirectionId.Top)
                {
                    NextEnclosedSpaceX -= RandomRange(0, NextEnclosedSpaceWidth - nextConnectionPoint.Width);
                }
                else
                {
                    NextEnclosedSpaceY -= RandomRange(0, NextEnclosedSpaceHeight - nextConnectionPoint.Height);
                }
            }
            // The tested rectangle is the floor grown by one cell on every side, the same box
            // BuildEnclosedSpace records. New areas may touch existing walls but never overlap
            // them.
            return !IsBoundingAreaCovered(NextEnclosedSpaceX - 1, NextEnclosedSpaceY - 1, NextEnclosedSpaceWidth + 2, NextEnclosedSpaceHeight + 2);
        }

        /// <summary>
        /// Tests for a half-open rectangle overlap against every recorded box, so rectangles that
        /// only share an edge (x + width equal to box X) do not count. It returns on the first hit
        /// and returns false when no areas are recorded.
        /// </summary>
        private bool IsBoundingAreaCovered(int x, int y, int width, int height)
        {
            for (int i = 0; i < AreaBoundingBoxes.Count; i++)
            {
                // All four comparisons must hold for the two rectangles to overlap on both axes.
                if (x < (AreaBoundingBoxes[i].X + AreaBoundingBoxes[i].Width)
                    && (x + width) > AreaBoundingBoxes[i].X
                    && y < (AreaBoundingBoxes[i].Y + AreaBoundingBoxes[i].Height)
                    && (y + height) > AreaBoundingBoxes[i].Y)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a fixed 6x6 walled start room at (60,60) with a 4x4 floor, and records it as
        /// StartRoom at depth 0. It cuts a door of size 1 or 2 in a randomly chosen wall and places
        /// a 2x2 entrance stairs. It marks up to four StartLocation cells next to the stairs and
        /// returns the door's connection point for the first area.
        /// </summary>
        private RandomDungeonLinkedRoomConnectionPoint BuildStartingRoom()
        {
            RandomDungeonLinkedRoomConnectionPoint nextConnectionPoint = new RandomDungeonLinkedRoomConnectionPoint();
            SetTilesAt(60, 60, 6, 6, RandomFamilyTileId.Wall, true);
            SetTilesAt(61, 61, 4, 4, RandomFamilyTileId.Floor, RandomSpecificTileId.DungeonFloor, false);
            // The box covers the wall ring, so later areas are tested against the full 6x6 square.
            AreaBoundingBoxes.Add(new RandomDungeonAreaBoundingBox() { X = 60, Y = 60, Width = 6, Height = 6, TypeId = RandomDungeonAreaTypeId.StartRoom, DungeonDepth = 0 });

            // The value drawn between 1 and 4 is cast straight to a direction and becomes the
            // first entry in OrderOfExitDirections, so it already affects the weighting of the
            // second room's exit.
            DungeonGeneratorDirectionId direction = (DungeonGeneratorDirectionId)RandomRange(1, 4);
            OrderOfExitDirections.Add(direction);
            // wall exit on the other side
            int doorSize = RandomRange(1, 2);
            // The cap only changes the size when MaxroomSize is below 2.
            if (doorSize > Settings.MaxroomSize)
            {
                doorSize = Settings.MaxroomSize;
            }
            // The offset keeps the door within floor columns or rows 61 to 64. A 1-cell door gets
            // an offset from 1 to 4, and a 2-cell door from 1 to 3, so both cells stay inside.
            int offSet = RandomRange(1, 5 - doorSize);
            
            // Top and Right exits put the stairs at (61,63), covering (61..62, 63..64); Left and
            // Bottom exits put them at (63,61), covering (63..64, 61..62).
            if (direction == DungeonGeneratorDirectionId.Top)
            {
                ClearTilesAt(61, 63, 2, 2);
                SetTilesAt(61, 63, 1, 1, 2, 2, RandomFamilyTileId.StairsEntrance, false);
                nextConnectionPoint = new RandomDungeonLinkedRoomConnectionPoint() { X = 60 + offSet, Y = 60, Width = doorSize, Height = 1, Direction = DungeonGeneratorDirectionId.Top };
            }
            else if (direction == DungeonGeneratorDirectionId.Right)
            {
                ClearTilesAt(61, 63, 2, 2);
                SetTilesAt(61, 63, 1, 1, 2, 2, RandomFamilyTileId.StairsEntrance, false);
                nextConnectionPoint = new RandomDungeonLinkedRoomConnectionPoint() { X = 65, Y = 60 + offSet, Width = 1, Height = doorSize, Direction = DungeonGeneratorDirectionId.Right };
            }
            else if (direction == DungeonGeneratorDirectionId.Left)
            {
                // The stairs are cleared into the floor before being set, so they replace floor
                // instead of stacking on it.
                ClearTilesAt(63, 61, 2, 2);
                SetTilesAt(63, 61, 1, 1, 2, 2, RandomFamilyTileId.StairsEntrance, false);
                nextConnectionPoint = new RandomDungeonLinkedRoomConnectionPoint() { X = 60, Y = 60 + offSet, Width = 1, Height = doorSize, Direction = DungeonGeneratorDirectionId.Left };
            }
            else if (direction == DungeonGeneratorDirectionId.Bottom)
            {
                ClearTilesAt(63, 61, 2, 2);
                SetTilesAt(63, 61, 1, 1, 2, 2, RandomFamilyTileId.StairsEntrance, false);
                nextConnectionPoint = new RandomDungeonLinkedRoomConnectionPoint() { X = 60 + offSet, Y = 65, Width = doorSize, Height = 1, Direction = DungeonGeneratorDirectionId.Bottom };
            }

            // The door cells are rebuilt as DoorFloor with a single Door spanning the opening, the
            // same way exits are cut in BuildEnclosedSpace.
            ClearTilesAt(nextConnectionPoint.X, nextConnectionPoint.Y, nextConnectionPoint.Width, nextConnectionPoint.Height);
            SetTilesAt(nextConnectionPoint.X, nextConnectionPoint.Y, nextConnectionPoint.Width, nextConnectionPoint.Height, 1, 1, RandomFamilyTileId.Floor, RandomSpecificTileId.DoorFloor, nextConnectionPoint.Direction, false);
            SetTilesAt(nextConnectionPoint.X, nextConnectionPoint.Y, 1, 1, nextConnectionPoint.Width, nextConnectionPoint.Height, RandomFamilyTileId.Door, RandomSpecificTileId.None, nextConnectionPoint.Direction, false);

            // BELOW IS TO FIND A GOOD SPAWN LOCATION!!!!
            int totalFound = 0;
            // For each stairs cell, the first floor neighbour found (left, right, below, then
            // above) becomes a StartLocation. The scan runs over a SingleTiles list that grows as
            // start locations are added.
            for (int j = 0; j < SingleTiles.Count; j++)
            {
                if (SingleTiles[j].Id == RandomFamilyTileId.StairsEntrance)
                {
                    for (int j1 = 0; j1 < SingleTiles[j].Height; j1++)
                    {
                        for (int k = 0; k < SingleTiles[j].Width; k++)
                        {
                            if (HasTileTypeAt(SingleTiles[j].X - 1 + k, SingleTiles[j].Y + j1, RandomFamilyTileId.Floor))
                            {
                                SetTilesAt(SingleTiles[j].X - 1 + k, SingleTiles[j].Y + j1, 1, 1, RandomFamilyTileId.StartLocation, false);
                                totalFound++;
                            }
                            else if (HasTileTypeAt(SingleTiles[j].X + 1 + k, SingleTiles[j].Y + j1, RandomFamilyTileId.Floor))
                            {
                                SetTilesAt(SingleTiles[j].X + 1 + k, SingleTiles[j].Y + j1, 1, 1, RandomFamilyTileId.StartLocation, false);
                                totalFound++;
                            }
                            else if (HasTileTypeAt(SingleTiles[j].X + k, SingleTiles[j].Y + 1 + j1, RandomFamilyTileId.Floor))
                            {
                                SetTilesAt(SingleTiles[j].X + k, SingleTiles[j].Y + 1 + j1, 1, 1, RandomFamilyTileId.StartLocation, false);
                                totalFound++;
                            }
                            else if (HasTileTypeAt(SingleTiles[j].X + k, SingleTiles[j].Y - 1 + j1, RandomFamilyTileId.Floor))
                            {
                                SetTilesAt(SingleTiles[j].X + k, SingleTiles[j].Y - 1 + j1, 1, 1, RandomFamilyTileId.StartLocation, false);
                                totalFound++;
                            }
                        }
                    }
                }

                // The 2x2 stairs give at most four start locations, so the scan stops once four
                // are placed.
                if (totalFound == 4)
                {
                    break;
                }
            }

            return nextConnectionPoint;
        }

        /// <summary>
        /// Returns the length of a two-cell-capable exit: 1 most of the time when
        /// IsRandomChance(80) succeeds, otherwise 2. It is called only when a two-cell door fits
        /// along the wall.
        /// </summary>
        private int CalculatedRandomDoorSize(int dungeonDepth)
        {
            // At depth 2 with HasFinalBigBoss, the exit leads into the area sized as the boss
            // room, so the boss room's entrance is two cells wide whenever the wall allows.
            if (dungeonDepth == 2 && Settings.HasFinalBigBoss)
            {
                return 2;
            }
            if (IsRandomChance(80))
            {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// Chooses between Room and Corridor from the last recorded area. After a Room there is a
        /// 15 percent chance of another Room. After a run of corridors a room gets more likely with
        /// each corridor in the run. Anything else, including an empty list, gives Corridor.
        /// </summary>
        private RandomDungeonAreaTypeId CalculateNextRoomType()
        {
            // The chance is drawn with RandomRange(1, 100) compared against 15.
            if (AreaBoundingBoxes.Count > 0 && AreaBoundingBoxes[AreaBoundingBoxes.Count - 1].TypeId == RandomDungeonAreaTypeId.Room)
            {
                if (RandomRange(1, 100) <= 15)
                {
                    return RandomDungeonAreaTypeId.Room;
                }
            }
            else if (AreaBoundingBoxes.Count > 0 && AreaBoundingBoxes[AreaBoundingBoxes.Count - 1].TypeId == RandomDungeonAreaTypeId.Corridor)
            {
                // Counts how many areas at the end of the list are corridors in a row.
                int totalCurrentCorridors = 0;
                for (int i = AreaBoundingBoxes.Count - 1; i >= 0; i--)
                {
                    if (AreaBoundingBoxes[i].TypeId != RandomDungeonAreaTypeId.Corridor)
                    {
                        break;
                    }
                    totalCurrentCorridors++;
                }

                // Each extra corridor adds a bigger step before its roll: the thresholds run 10,
                // 10, 35, 85, then 160. Example: after two corridors a 10 percent roll is followed
                // by a 35 percent one. From the fourth roll on a room is certain.
                int percentChange = 10;
                for (int i = 0; i < totalCurrentCorridors; i++)
                {
                    percentChange = percentChange + i * 25; 
                    if (RandomRange(1, 100) <= percentChange)
                    {
                        return RandomDungeonAreaTypeId.Room;
                    }
                }
            }
            return RandomDungeonAreaTypeId.Corridor;
        }

        /// <summary>
        /// Picks a direction by weighted lottery. Each allowed direction gets 30 tickets, minus 10
        /// for each of the last three recorded exits it equals. Example: allowed Left, Right and
        /// Top with history ending Top, Top gives Top 10 tickets against 30 each, so Top wins 1
        /// time in 7.
        /// </summary>
        private DungeonGeneratorDirectionId CalculateRandomDirection(List<DungeonGeneratorDirectionId> allowedDirections)
        {
            // The capacity is the largest number of tickets the list can hold.
            List<DungeonGeneratorDirectionId> listOfDirections = new List<DungeonGeneratorDirectionId>(allowedDirections.Count * 30);
            for (int i = 0; i < allowedDirections.Count; i++)
            {
                int totalChances = 30;

                // Each of the last three history entries is checked against this direction, and
                // each match costs 10 of its tickets.
                if (OrderOfExitDirections.Count > 0 && OrderOfExitDirections[OrderOfExitDirections.Count - 1] == allowedDirections[i])
                {
                    totalChances -= 10;
                }
                if (OrderOfExitDirections.Count > 1 && OrderOfExitDirections[OrderOfExitDirections.Count - 2] == allowedDirections[i])
                {
                    totalChances -= 10;
                }
                if (OrderOfExitDirections.Count > 2 && OrderOfExitDirections[OrderOfExitDirections.Count - 3] == allowedDirections[i])
                {
                    totalChances -= 10;
                }

                for (int j = 0; j < totalChances; j++)
                {
                    listOfDirections.Add(allowedDirections[i]);
                }
            }

            // The ticket list is empty only when every allowed direction matched all three last
            // exits. This can happen with a single straight-on direction, for example out of a
            // boss room after three identical exits, and a uniform pick is then made.
            if (listOfDirections.Count == 0)
            {
                return allowedDirections[RandomRange(0, allowedDirections.Count - 1)];//complete random ahs to be processed
            }

            return listOfDirections[RandomRange(0, listOfDirections.Count - 1)];
        }

        /// <summary>
        /// Builds one area from the given floor rectangle: it lays walls and floor, records the box
        /// and opens the entry. At depth 0 on the main chain with HasExitRoom set, it places the
        /// exit stairs and returns null. Otherwise it searches for an exit whose next area fits and
        /// returns that exit point, or null when none fits. A successful search leaves the next
        /// area in the NextEnclosedSpace fields for the caller.
        /// </summary>
        private RandomDungeonLinkedRoomConnectionPoint BuildEnclosedSpace(RandomDungeonLinkedRoomConnectionPoint entryConnectionPoint, int floorX, int floorY, int floorWidth, int floorHeight, int dungeonDepth, bool hasExit, bool isAttachedRoom)
        {
            RandomDungeonLinkedRoomConnectionPoint exitConnectionPoint = new RandomDungeonLinkedRoomConnectionPoint();

            List<DungeonGeneratorDirectionId> allowedDirections = new List<DungeonGeneratorDirectionId>(3);
            // Main-chain exits may go straight on or turn 90 degrees but never back toward the
            // entry. Without hasExit the list stays empty and no exit is searched for.
            if (hasExit)
            {
                // A boss room only continues straight on, in the same direction it was entered.
                if (entryConnectionPoint.AreaId == RandomDungeonAreaTypeId.BigBossRoom)
                {
                    allowedDirections.Add(entryConnectionPoint.Direction);
                }
                else
                {
                    switch (entryConnectionPoint.Direction)
                    {
                        case DungeonGeneratorDirectionId.Top: allowedDirections.Add(DungeonGeneratorDirectionId.Left); allowedDirections.Add(DungeonGeneratorDirectionId.Right); allowedDirections.Add(DungeonGeneratorDirectionId.Top); break;
                        case DungeonGeneratorDirectionId.Right: allowedDirections.Add(DungeonGeneratorDirectionId.Bottom); allowedDirections.Add(DungeonGeneratorDirectionId.Right); allowedDirections.Add(DungeonGeneratorDirectionId.Top); break;
                        case DungeonGeneratorDirectionId.Bottom: allowedDirections.Add(DungeonGeneratorDirectionId.Left); allowedDirections.Add(DungeonGeneratorDirectionId.Right); allowedDirections.Add(DungeonGeneratorDirectionId.Bottom); break;
                        case DungeonGeneratorDirectionId.Left: allowedDirections.Add(DungeonGeneratorDirectionId.Bottom); allowedDirections.Add(DungeonGeneratorDirectionId.Left); allowedDirections.Add(DungeonGeneratorDirectionId.Top); break;
                    }
                }
            }

            // Fills the grown rectangle with wall and then the inner rectangle with floor, leaving
            // a one-cell wall ring.
            SetTilesAt(floorX - 1, floorY - 1, floorWidth + 2, floorHeight + 2, RandomFamilyTileId.Wall, true);
            SetTilesAt(floorX, floorY, floorWidth, floorHeight, RandomFamilyTileId.Floor, RandomSpecificTileId.DungeonFloor, false);

            // The box type is the one GenerateNextEnclosedSpace stored on the entry point. The box
            // covers the wall ring, the same rectangle that was checked for overlap.
            RandomDungeonAreaBoundingBox box = new RandomDungeonAreaBoundingBox() { X = floorX - 1, Y = floorY - 1, Width = floorWidth + 2, Height = floorHeight + 2, TypeId = entryConnectionPoint.AreaId,DungeonDepth =  dungeonDepth };
            box.IsAttachedRoom = isAttachedRoom;
            AreaBoundingBoxes.Add(box);

            // Turns this area's own wall cells just beyond the door into floor so the door opens
            // into the room. Example: a Top door at (63,60) carves (63,59).
            if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Top)
            {
                ClearTilesAt(entryConnectionPoint.X, entryConnectionPoint.Y - 1, entryConnectionPoint.Width, entryConnectionPoint.Height);
                SetTilesAt(entryConnectionPoint.X, entryConnectionPoint.Y - 1, entryConnectionPoint.Width, entryConnectionPoint.Height, RandomFamilyTileId.Floor, RandomSpecificTileId.DungeonFloor, false);
            }
            else if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Right)
            {
                ClearTilesAt(entryConnectionPoint.X + 1, entryConnectionPoint.Y, entryConnectionPoint.Width, entryConnectionPoint.Height);
                SetTilesAt(entryConnectionPoint.X + 1, entryConnectionPoint.Y, entryConnectionPoint.Width, entryConnectionPoint.Height, RandomFamilyTileId.Floor, RandomSpecificTileId.DungeonFloor, false);
            }
            else if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Left)
            {
                ClearTilesAt(entryConnectionPoint.X - 1, entryConnectionPoint.Y, entryConnectionPoint.Width, entryConnectionPoint.Height);
                SetTilesAt(entryConnectionPoint.X - 1, entryConnectionPoint.Y, entryConnectionPoint.Width, entryConnectionPoint.Height, RandomFamilyTileId.Floor, RandomSpecificTileId.DungeonFloor, false);
            }
            else if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Bottom)
            {
                ClearTilesAt(entryConnectionPoint.X, entryConnectionPoint.Y + 1, entryConnectionPoint.Width, entryConnectionPoint.Height);
                SetTilesAt(entryConnectionPoint.X, entryConnectionPoint.Y + 1, entryConnectionPoint.Width, entryConnectionPoint.Height, RandomFamilyTileId.Floor, RandomSpecificTileId.DungeonFloor, false);
            }

            // exit room...
            if (dungeonDepth == 0 && Settings.HasExitRoom && !isAttachedRoom)
            {
                // The 2x2 exit stairs go into the floor corner on the side away from the entry:
                // top-left for Top and Left entries, top-right for Right, and bottom-left for
                // Bottom.
                if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Top)
                {
                    ClearTilesAt(floorX, floorY, 2, 2);
                    SetTilesAt(floorX, floorY, 1, 1, 2, 2, RandomFamilyTileId.StairsExit, false);
                }
                else if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Right)
                {
                    ClearTilesAt(floorX + floorWidth - 2, floorY, 2, 2);
                    SetTilesAt(floorX + floorWidth - 2, floorY, 1, 1, 2, 2, RandomFamilyTileId.StairsExit, false);
                }
                else if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Bottom)
                {
                    ClearTilesAt(floorX, floorY + floorHeight - 2, 2, 2);
                    SetTilesAt(floorX, floorY + floorHeight - 2, 1, 1, 2, 2, RandomFamilyTileId.StairsExit, false);
                }
                else if (entryConnectionPoint.Direction == DungeonGeneratorDirectionId.Left)
                {
                    ClearTilesAt(floorX, floorY, 2, 2);
                    SetTilesAt(floorX, floorY, 1, 1, 2, 2, RandomFamilyTileId.StairsExit, false);
                }
                // Null ends the main loop here; BuildRandomDungeon treats it as success because no
                // depth is left.
                return null;
            }

            // Directions are tried until one leads to an area that fits; each failed direction is
            // removed so it is not tried again with a new offset.
            while (allowedDirections.Count > 0)
            {
                exitConnectionPoint.Direction = CalculateRandomDirection(allowedDirections);
                exitConnectionPoint.DungeonDepth = dungeonDepth;

                // exitSize, capped at 2 and by MaxroomSize and cut to 1 on a side shorter than 2,
                // sets how far along the side the door may start. The door's actual length then
                // comes from CalculatedRandomDoorSize when 2 fits, and is 1 otherwise.
                int exitSize = 2;
                if (exitSize > Settings.MaxroomSize)
                {
                    exitSize = Settings.MaxroomSize;
                }

                // Example: a Bottom exit on a floor 5 wide gets X from floorX to floorX + 3 and Y
                // = floorY + floorHeight, which is the wall row just below the floor.
                if (exitConnectionPoint.Direction == DungeonGeneratorDirectionId.Bottom)
                {
                    if (floorWidth < 2)
                    {
                        exitSize = 1;
                    }
                    exitConnectionPoint.X = floorX + RandomRange(0, floorWidth - exitSize);
                    exitConnectionPoint.Y = floorY + floorHeight;
                    // The length is drawn after the offset, so a 1-cell door can use any offset
                    // the 2-cell range allowed.
                    exitConnectionPoint.Width = exitSize > 1 ? CalculatedRandomDoorSize(dungeonDepth) : 1;
                    exitConnectionPoint.Height = 1;
                }
                else if (exitConnectionPoint.Direction == DungeonGeneratorDirectionId.Left)
                {
                    if (floorHeight < 2)
                    {
                        exitSize = 1;
                    }
                    exitConnectionPoint.X = floorX - 1;
                    exitConnectionPoint.Y = floorY + RandomRange(0, floorHeight - exitSize);
                    exitConnectionPoint.Width = 1;
                    exitConnectionPoint.Height = exitSize > 1 ? CalculatedRandomDoorSize(dungeonDepth) : 1;
                }
                else if (exitConnectionPoint.Direction == DungeonGeneratorDirectionId.Right)
                {
                    if (floorHeight < 2)
                    {
                        exitSize = 1;
                    }
                    exitConnectionPoint.X = floorX + floorWidth;
                    exitConnectionPoint.Y = floorY + RandomRange(0, floorHeight - exitSize);
                    exitConnectionPoint.Width = 1;
                    exitConnectionPoint.Height = exitSize > 1 ? CalculatedRandomDoorSize(dungeonDepth) : 1;
                }
                else if (exitConnectionPoint.Direction == DungeonGeneratorDirectionId.Top)
                {
                    if (floorWidth < 2)
                    {
                        exitSize = 1;
                    }
                    exitConnectionPoint.X = floorX + RandomRange(0, floorWidth - exitSize);
                    exitConnectionPoint.Y = floorY - 1;
                    exitConnectionPoint.Width = exitSize > 1 ? CalculatedRandomDoorSize(dungeonDepth) : 1;
                    exitConnectionPoint.Height = 1;
                }

                // The exit is accepted only if the next area fits; this call also stores that area
                // in the NextEnclosedSpace fields for the caller.
                if (GenerateNextEnclosedSpace(exitConnectionPoint, dungeonDepth, true, isAttachedRoom))
                {
                    // Only accepted exits are added to the direction history, which drives the
                    // weighting in CalculateRandomDirection.
                    OrderOfExitDirections.Add(exitConnectionPoint.Direction);

                    // The wall cells of the exit are cleared and rebuilt as DoorFloor with one
                    // Door spanning them, both facing the exit direction.
                    ClearTilesAt(exitConnectionPoint.X, exitConnectionPoint.Y, exitConnectionPoint.Width, exitConnectionPoint.Height);
                    SetTilesAt(exitConnectionPoint.X, exitConnectionPoint.Y, exitConnectionPoint.Width, exitConnectionPoint.Height, 1, 1, RandomFamilyTileId.Floor, RandomSpecificTileId.DoorFloor, exitConnectionPoint.Direction, false);
                    SetTilesAt(exitConnectionPoint.X, exitConnectionPoint.Y, 1, 1, exitConnectionPoint.Width, exitConnectionPoint.Height, RandomFamilyTileId.Door, RandomSpecificTileId.None, exitConnectionPoint.Direction, false);
                    break;
                }
                else
                {
                    allowedDirections.Remove(exitConnectionPoint.Direction);
                }
            }
            // An empty list means every allowed direction failed, or none was allowed. Null tells
            // the caller that no next area is pending; after a successful break the list is never
            // empty.
            if (allowedDirections.Count == 0)
            {
                return null;
            }

            return exitConnectionPoint;
        }
    }
}
