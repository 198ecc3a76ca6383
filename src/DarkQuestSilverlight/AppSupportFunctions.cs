/*
 * Holds the shared rules of a turn-based, grid-based dungeon game: movement, attack and spell
 * checks, damage resolution, turn hand-over, A* path finding, visibility and room flood fills,
 * inventory placement, map building from XML templates, and what happens when a hero clicks a
 * tile. Almost every method is static and reads or changes the global session in AppData.Session,
 * so call order matters. AdvanceTurn resets per-character counters and expires spells.
 * CharacterHasMadeHisMove decides whether another hero, the companions or the monsters act next.
 * PerformActionOnTile carries out the TileInteractionId that DetermineInteractionTypeWithTile
 * picked. Map objects are indexed both in each MapArea's MapObjects list and in its Tiles array of
 * per-cell lists, and the create, move and destroy methods here keep the two in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// This class contains a list of functions used through the game,
    /// grabed from the Presentation, logic, or doer part
    /// </summary>
    public static class AppSupportFunctions
    {
        /// <summary>
        /// Calculates the current maximum experience for the level given
        /// </summary>
        /// <param name="level">The hero level</param>
        /// <returns>The variable that can be stored and displayed as a string</returns>
        public static int CalculateExperienceForLevel(int level)
        {
            int max = 0;
            int baseValue = 100;

            // The total gets one AppHelpers.Percent(300, baseValue) term for each level below the
            // requested one, and the base grows by 50 after each term. For level 3 the loop runs
            // for i = 1 and i = 2 and adds Percent(300, 100) and then Percent(300, 150). Level 1,
            // or any value of 1 or less, never enters the loop and returns 0.
            for (int i = 1; i < level; i++)
            {
                max += AppHelpers.Percent(300, baseValue);
                // The base grows after the term is added, so the first level always uses 100.
                baseValue += 50;
            }

            return max;
        }

        /// <summary>
        /// This function will check all combinations between the map objects given
        /// </summary>
        /// <param name="mapObject1">The first MapObject to test</param>
        /// <param name="mapObject2">The second MapObject to test</param>
        /// <param name="distance">The distance for the testing</param>
        /// <param name="allowDiagonals">Whether to test for diagonal distance</param>
        /// <returns>Whether the objects are in any combination, false if nothing has been found</returns>
        public static bool AreMapObjectsWithinDistance(MapObject mapObject1, MapObject mapObject2, int distance, bool allowDiagonals)
        {
            // Every cell covered by the first object is paired with every cell covered by the
            // second. Each Position is offset by the cell's index inside its Size, and the first
            // pair that AreCellsWithinMaxRange accepts ends the search. A 2x2 object against a 1x1
            // object makes at most four tests. A Size with a zero dimension makes no test at all.
            for (int i = 0; i < mapObject1.Size.X; i++)
            {
                for (int j = 0; j < mapObject1.Size.Y; j++)
                {
                    for (int w = 0; w < mapObject2.Size.X; w++)
                    {
                        for (int k = 0; k < mapObject2.Size.Y; k++)
                        {
                            if (AreCellsWithinMaxRange(mapObject1.Position + new GridCell(i, j), mapObject2.Position + new GridCell(w, k), distance, allowDiagonals) == true)
                                return true;
                        }
                    }
                }
            }

            // Reached only when no pair of cells lies within the distance.
            return false;
        }

        /// <summary>
        /// Verifies that the hero still able to do anything this turn.
        /// </summary>
        /// <param name="hero">The hero to check</param>
        /// <returns>Returns false if no possible actions, true if there is one available</returns>
        public static bool IsAbleToPerformAnyActionAtAll(MapObject hero)
        {
            // Any single failing condition ends the hero's options. Both ActionsRemaining and
            // MovesRemaining must still be positive, so a hero with an action left but no moves
            // counts as unable to act.
            if (hero.IsExitedDungeon == true)
                return false;
            if (hero.IsDead == true)
                return false;
            if (hero.IsHidden == true)
                return false;
            if (hero.ActionsRemaining <= 0)
                return false;
            if (hero.MovesRemaining <= 0)
                return false;
            return true;
        }

        /// <summary>
        /// Calculate the weapon orientation when doing the attack
        /// </summary>
        /// <param name="attacker">The attacking character</param>
        /// <param name="defender">The defending character</param>
        public static void CalculateWeaponOrientation(MapObject attacker, MapObject defender)
        {
            // These hold -1, 0 or 1 per axis and choose the side of the attacker toward which the
            // attack sprite is shifted.
            int moveXPresentation = 0;
            int moveYPresentation = 0;
            // The defender lies wholly to the left when its rightmost column (Position.X + Size.X
            // - 1) is still smaller than the attacker's X. For example, a 2-wide defender at X 3
            // ends at column 4, which is left of an attacker at X 6, so the sprite is mirrored and
            // shifted one step left.
            if (defender.Position.X + defender.Size.X - 1 < attacker.Position.X)
            {
                attacker.PrimaryWeaponAttackPresentator.FlipX = true;
                moveXPresentation = -1;
            }
            else
                if (defender.Position.X > attacker.Position.X + (attacker.Size.X - 1))
                {
                    moveXPresentation++;
                    attacker.PrimaryWeaponAttackPresentator.FlipX = false;
                }
                else
                {
                    attacker.PrimaryWeaponAttackPresentator.FlipX = false;
                }
            // The same test runs on the vertical axis. A defender above rotates the sprite by -90
            // and one below by 90. In both cases FlipX is cleared again if a horizontal shift was
            // chosen, so a diagonal attack is drawn as a rotated, unmirrored sprite.
            if (defender.Position.Y + defender.Size.Y - 1 < attacker.Position.Y)
            {
                attacker.PrimaryWeaponAttackPresentator.RotationAngle = -90;
                moveYPresentation = -1;
                if (moveXPresentation != 0)
                    attacker.PrimaryWeaponAttackPresentator.FlipX = false;
            }
            else
                if (defender.Position.Y > attacker.Position.Y + (attacker.Size.Y - 1))
                {
                    attacker.PrimaryWeaponAttackPresentator.RotationAngle = 90;
                    moveYPresentation = 1;
                    if (moveXPresentation != 0)
                        attacker.PrimaryWeaponAttackPresentator.FlipX = false;
                }
                else
                {
                    // The rows overlap, so the sprite keeps its unrotated angle.
                    attacker.PrimaryWeaponAttackPresentator.RotationAngle = 0;
                }

            // Half of each value is the attacker's footprint in pixels along one axis: height / 2
            // is Size.X * GridWidth and width / 2 is Size.Y * GridHeight. A 1x1 attacker to the
            // left of its target therefore places the attack sprite one GridWidth to the right of
            // the weapon sprite.
            float height = attacker.Size.X * AppConstants.GridWidth * 2;
            float width = attacker.Size.Y * AppConstants.GridHeight * 2;

            attacker.PrimaryWeaponAttackPresentator.X = (attacker.PrimaryWeaponPresentator.X + moveXPresentation * (height / 2));
            attacker.PrimaryWeaponAttackPresentator.Y = (attacker.PrimaryWeaponPresentator.Y + moveYPresentation * (width / 2));

            attacker.PrimaryWeaponAttackPresentator.RenderingHasChanged = true;
        }


        /// <summary>
        /// When starting the multiplayer game, this function will place all spells Id in a single character
        /// </summary>
        /// <param name="id">The hero template id</param>
        /// <returns>The created hero, null if the id is unknown</returns>
        public static MapObject CreateMultiplayerCharacter(string id)
        {
            // Each CreateHolderPower call adds one charge. The first call for an id takes a free
            // slot, and later calls for the same belt power increment that holder's Stack. Three
            // calls therefore normally give one holder with three charges, unless
            // AppConstants.MaxStackPerPower stops the count earlier and the extra call returns
            // null.
            MapObject obj1 = null;

            // Ids are matched exactly and case-sensitively. Any id other than these four skips
            // every branch and returns null.
            if (id == "Barbarian")
            {
                obj1 = CreateHeroCharacter("Barbarian");

                CreateHolderPower("spellSecretSteel", obj1);
                CreateHolderPower("spellSecretSteel", obj1);
                CreateHolderPower("spellSecretSteel", obj1);

                CreateHolderPower("spellElixirLife", obj1);
                CreateHolderPower("spellElixirLife", obj1);

                CreateHolderPower("spellHeroismPotion", obj1);

                CreateHolderPower("spellPotionResistance", obj1);
                CreateHolderPower("spellPotionResistance", obj1);
            }
            else
                if (id == "Wizard")
                {
                    obj1 = CreateHeroCharacter("Wizard");

                    CreateHolderPower("spellFirewall", obj1);
                    CreateHolderPower("spellFirewall", obj1);
                    CreateHolderPower("spellFirewall", obj1);

                    CreateHolderPower("spellLightingBolt", obj1);
                    CreateHolderPower("spellLightingBolt", obj1);
                    CreateHolderPower("spellLightingBolt", obj1);

                    CreateHolderPower("spellBlind", obj1);
                    CreateHolderPower("spellBlind", obj1);
                    CreateHolderPower("spellBlind", obj1);

                    CreateHolderPower("spellCharm", obj1);
                    CreateHolderPower("spellCharm", obj1);

                    CreateHolderPower("spellElixirLife", obj1);
                    CreateHolderPower("spellElixirLife", obj1);
                }
                else
                    if (id == "DwarfHero")
                    {
                        obj1 = CreateHeroCharacter("DwarfHero");

                        CreateHolderPower("spellDisarmTrap", obj1);
                        CreateHolderPower("spellDisarmTrap", obj1);
                        CreateHolderPower("spellDisarmTrap", obj1);
                        CreateHolderPower("spellDisarmTrap", obj1);
                        CreateHolderPower("spellDisarmTrap", obj1);
                        CreateHolderPower("spellDisarmTrap", obj1);
                        CreateHolderPower("spellDisarmTrap", obj1);

                        CreateHolderPower("spellFortifyPosition", obj1);
                        CreateHolderPower("spellFortifyPosition", obj1);
                        CreateHolderPower("spellFortifyPosition", obj1);

                        CreateHolderPower("spellElixirLife", obj1);
                        CreateHolderPower("spellElixirLife", obj1);
                    }
                    else
                        if (id == "RangerSheila")
                        {
                            obj1 = CreateHeroCharacter("RangerSheila");

                            CreateHolderPower("spellDisarmTrap", obj1);
                            CreateHolderPower("spellDisarmTrap", obj1);
                            CreateHolderPower("spellDisarmTrap", obj1);
                            CreateHolderPower("spellDisarmTrap", obj1);

                            CreateHolderPower("spellElixirLife", obj1);
                            CreateHolderPower("spellElixirLife", obj1);
                        }

            return obj1;
        }



        /// <summary>
        /// Final value for the traverse find function
        /// </summary>
        public static int traverseFindCounter = 0;


        /// <summary>
        /// Find Map objects with the give type with in the room which tile is given, for this to work
        /// the tiles in the room must not have any blocking map objects or sight blocking map objects.
        /// Also this will search for the objects in the recursive way.
        /// </summary>
        /// <param name="map">The map where this room is</param>
        /// <param name="type">The map object type looking for</param>
        /// <param name="startPoint">The starting point to search for</param>
        /// <param name="objectList">A list where the found map object will be placed</param>
        /// <param name="tileTested">An Array of sizeX * sizeY size, to store the tested tiles, and fasten searching</param>
        public static void FindObjectTypesInRoom(MapArea map, MapObjectType type, GridCell startPoint, List<MapObject> objectList, bool[] tileTested)
        {
            // Four orthogonal offsets only. Cells that touch only at a corner are never joined by
            // this flood fill.
            GridCell[] neighborsCalc = { new GridCell(0, -1), new GridCell(-1, 0), new GridCell(1, 0), new GridCell(0, 1) };
            // Converts the absolute cell to an index into the area's flat Tiles array. An index
            // outside that array ends this branch of the recursion.
            int finalMapIndex = AppHelpers.GetSingleMapRelativeIndex(startPoint, map);

            if (finalMapIndex < 0 || finalMapIndex >= map.Tiles.Length)
                return;

            // The cell is marked before any neighbour is entered, so a neighbour cannot recurse
            // back into it, which would otherwise never end. Precondition: tileTested has at least
            // map.Tiles.Length entries, and all of them start false.
            tileTested[finalMapIndex] = true;
            var tileList = map.Tiles[finalMapIndex];
            // Every object of the requested type on this cell is collected. An object that covers
            // several cells is listed in each of those cells' lists, so it can be added more than
            // once.
            for (int i = 0; i < tileList.Count; i++)
            {
                if (tileList[i].Type == type)
                {
                    objectList.Add(tileList[i]);
                }
            }

            for (int i = 0; i < neighborsCalc.Length; i++)
            {
                int tileIndex = AppHelpers.GetSingleMapRelativeIndex(startPoint + neighborsCalc[i], map);
                // Neighbours outside the area are skipped instead of ending the whole search.
                if (tileIndex < 0 || tileIndex >= map.Tiles.Length) continue;
                if (tileTested[tileIndex] == false)
                {
                    var tileListR = map.Tiles[tileIndex];
                    // A neighbour is entered only if none of its objects has both the raw
                    // IsPathBlocker and IsSightBlocker flags. The static helper methods are not
                    // used here, so hidden objects and open doors carrying both flags still close
                    // the room. An object with only one of the flags does not stop the fill.
                    bool valid = true;
                    for (int j = 0; j < tileListR.Count; j++)
                    {
                        if (tileListR[j].IsPathBlocker)
                        {
                            if (tileListR[j].IsSightBlocker == true)
                                valid = false;
                        }
                    }

                    if (valid == false)
                        continue;

                    // The recursion goes one level deeper for each cell along a chain, so an open
                    // room of N connected cells can need up to N nested calls.
                    FindObjectTypesInRoom(map, type, startPoint + neighborsCalc[i], objectList, tileTested);
                }
            }
        }


        /// <summary>
        /// Perform a search around the town square
        /// </summary>
        /// <param name="map">The map to search</param>
        /// <param name="searchStartPoint">The search start point in grid cell</param>
        /// <param name="searchDistance">The distance to search in grid cell</param>
        /// <param name="tile">The starting grid cell to search</param>
        /// <param name="cellsTested">A list of grid cell already tested, necessary for recursion</param>
        /// <param name="mapObjectsFound">A list of map objects found ready to be flagged to visible</param>
        /// <param name="objectTypeLooking">The map object type looking for</param>
        /// <param name="lineOfSightCheck">Indicates the object must have line-of-sight to be returned or not</param>
        public static void TraverseFind(MapArea map, GridCell searchStartPoint, int searchDistance,
            GridCell tile, List<GridCell> cellsTested, List<MapObject> mapObjectsFound,
            MapObjectType objectTypeLooking, bool lineOfSightCheck)
        {
            // Counts this call; see the field's comment for when it is reset.
            traverseFindCounter++;

            // Explores the four orthogonal neighbours of the current cell. cellsTested is shared
            // by the whole recursion and is searched with List.Contains, so each cell is handled
            // once, but each lookup grows with the number of visited cells.
            for (int i = 0; i < staticTraverseFindCells.Length; i++)
            {
                var newCell = new GridCell(tile.X + staticTraverseFindCells[i].X, tile.Y + staticTraverseFindCells[i].Y);

                //skip on recursion if the cell have been tested already
                if (cellsTested.Contains(newCell))
                    continue;

                // The cell is recorded before the distance test, so a cell outside the search
                // square is also never considered again.
                cellsTested.Add(newCell);
                // The search area is a square around searchStartPoint (Chebyshev distance), not a
                // diamond. With searchDistance 2 the cell two steps away on both axes is still
                // inside.
                if (Math.Abs(searchStartPoint.X - newCell.X) <= searchDistance &&
                    Math.Abs(searchStartPoint.Y - newCell.Y) <= searchDistance)
                {
                    bool blocked = false;

                    // TilesAt returns null for cells outside the area, which ends this branch
                    // without recursing.
                    var list = TilesAt(newCell, map);
                    if (list != null)
                    {
                        // Objects are collected only when the start point has line of sight to the
                        // cell. A cell without sight still lets the recursion pass through it,
                        // because blocked stays false in that case.
                        if (HasLineofSight(searchStartPoint, newCell, map))
                        {
                            // The first object that blocks both path and sight stops the scan.
                            // Objects listed after it on the same cell are not collected, and the
                            // recursion does not continue past this cell.
                            for (int j = 0; j < list.Count; j++)
                            {
                                //Validate this as a sight block, starts the rec
                                if (IsPathBlocker(list[j]) && IsSightBlocker(list[j]))
                                {
                                    blocked = true;
                                    break;
                                }

                                // Matching is by MapObjectType only; hidden or dead objects of
                                // that type are collected too.
                                if (list[j].Type == objectTypeLooking)
                                {
                                    mapObjectsFound.Add(list[j]);
                                }
                            }
                        }

                        // tile plus the offset is the same cell as newCell, so the recursion
                        // continues from the cell that was just tested.
                        if (!blocked)
                            TraverseFind(map, searchStartPoint, searchDistance, tile + staticTraverseFindCells[i],
                                cellsTested, mapObjectsFound, objectTypeLooking, lineOfSightCheck);
                    }
                }
            }
        }


        /// <summary>
        /// Perform the visibility test along the whole map, this may use too much processor when called for each step the player takes
        /// </summary>
        /// <param name="map">The map from where this will be ran</param>
        /// <param name="tile">The starting grid cell to search</param>
        /// <param name="visibleOrNotFlag">Visibility flags to set tiles that are visible or not</param>
        /// <param name="discoveredOrNotFlag">Tile discovery flags to set tiles that have been seen</param>
        /// <param name="visibilityTested">A boolean array to store the tiles that have been tested, necessary for recursion</param>
        public static void TraverseVisibilityLoop(MapArea map, GridCell tile, bool[] visibleOrNotFlag,
            bool[] discoveredOrNotFlag, bool[] visibilityTested)
        {
            // Flood fill from tile over the four orthogonal neighbours. Every reached cell is
            // marked discovered, visible and tested. A cell holding an object that blocks both
            // path and sight is marked as well but not expanded, so walls become visible while
            // what lies behind them does not.
            for (int i = 0; i < staticTraverseFindCells.Length; i++)
            {
                // The index is built as row * map.Width + column with no conversion to
                // area-relative coordinates. tile must therefore already be in the same
                // coordinates as the Tiles array.
                int index = (tile.Y + staticTraverseFindCells[i].Y) * map.Width + (staticTraverseFindCells[i].X + tile.X);
                if (index < 0 || index >= map.Tiles.Length)
                    continue;

                //skip on recursion if the cell have been tested already
                if (visibilityTested[index] == true)
                    continue;

                bool blocked = false;
                var list = map.Tiles[index];
                // The scan stops at the first object that blocks both path and sight. Monsters
                // listed after that object on the same cell are not woken by this pass.
                for (int j = 0; j < list.Count; j++)
                {
                    //Validate this as a sight block, starts the rec
                    if (list[j].IsPathBlocker && list[j].IsSightBlocker)
                    {
                        blocked = true;
                        break;
                    }
                    // A monster that is not a trigger wakes as soon as its cell is reached.
                    // IsAbleToMove returns false for monsters that are not awake, so reaching a
                    // monster's cell here is what later lets it join the monster phase.
                    if (list[j].Type == MapObjectType.Character
                        && list[j].CharacterType == CharacterTypeId.Monster
                        && list[j].IsTrigger == false)
                    {
                        list[j].IsMonsterAwake = true;
                    }
                }

                //Map object is not a blocker
                if (discoveredOrNotFlag[index] == false)
                {
                    // OnExplored is raised only the first time a cell is discovered, because
                    // discoveredOrNotFlag is set right after this block. Each script is given its
                    // own object as activator and that object's area through ClearValues before
                    // the event is raised.
                    for (int j = 0; j < list.Count; j++)
                    {
                        var sc = list[j].GetComponent<ScriptComponent>();
                        if (sc != null && list[j] != null)
                        {
                            sc.ClearValues(list[j], list[j].MapAreaRef);
                            sc.RaiseEvent(AdvancedScriptEventId.OnExplored);
                        }
                    }
                }

                // All three flags are set even for a blocking cell, so the blocking cell itself is
                // shown and never tested again.
                discoveredOrNotFlag[index] = true;
                visibleOrNotFlag[index] = true;
                visibilityTested[index] = true;

                // The fill continues only through cells that do not block both path and sight.
                if (!blocked)
                    TraverseVisibilityLoop(map, tile + staticTraverseFindCells[i], visibleOrNotFlag,
                        discoveredOrNotFlag, visibilityTested);
            }

            //The diagonal cells, need to be discovered
            for (int i = 0; i < staticDiagonalCells.Length; i++)
            {
                // Diagonal neighbours are marked discovered and visible but neither tested nor
                // expanded. Room corners are revealed this way without the fill spreading through
                // a diagonal gap. Cells already tested keep their flags.
                int index = (tile.Y + staticDiagonalCells[i].Y) * map.Width + (staticDiagonalCells[i].X + tile.X);
                if (index < 0 || index >= map.Tiles.Length)
                    continue;

                //skip on recursion if the cell have been tested already
                if (visibilityTested[index] == true)
                    continue;

                discoveredOrNotFlag[index] = true;
                visibleOrNotFlag[index] = true;
            }

        }



        /// <summary>
        /// Advance the turn counter
        /// </summary>
        public static void AdvanceTurn()
        {
            // The new turn's party move counter starts at 1. FindOutWhosPlayingNextAfterDialogue
            // treats a value of 0 or less as the party having no moves left.
            AppData.Session.Data.PartyMovesMadeThisTurn = 1;

            // The turn number is raised before any of the checks below, so they all see the new
            // turn.
            AppData.Session.Turn++;

            AppData.Session.Data.IsRetaliationAttack = false;

            bool gameOver = false;

            // The quest panel opens on the first turn and again at half the limit. With MaxTurns
            // 30 that is on turns 1 and 15. Integer division makes MaxTurns 31 also give 15.
            if (AppData.Session.Turn == 1 ||
                AppData.Session.Turn == AppData.Session.MaxTurns / 2)
            {
                App.Singleton.MainPage.GameControl.ShowHideQuest(true);
            }

            // A MaxTurns of 0 or less means there is no time limit, and the time-up check is
            // skipped.
            if (AppData.Session.MaxTurns > 0)
            {
                // Time runs out when Turn reaches MaxTurns. For example, MaxTurns 50 ends the game
                // on the turn the counter becomes 50.
                int moveRemaining = AppData.Session.MaxTurns - AppData.Session.Turn;

                if (moveRemaining <= 0)
                {
                    // The session switches to its time-up state and a three-line dialogue is
                    // loaded from index 0 with SpeechStarted cleared, so the dialogue starts from
                    // its first line. gameOver then skips all the remaining turn set-up.
                    AppData.Session.State = InGameStateId.TimeIsUp;
                    gameOver = true;

                    AppData.Session.Data.SpeechStarted = false;
                    AppData.Session.Data.DialogueSpeechIndex = 0;
                    AppData.Session.Data.DialogueSpeeches.Clear();
                    AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData { Text = "Your time is up, barbarian..." });
                    AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData { Text = "You have exhausted my patience with your amateur skills.." });
                    AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData { Text = "It is now time for you now to DIE!.." });
                }
            }


            // Everything below runs only while the time limit has not been reached.
            if (gameOver == false)
            {
                // Every area of the map is visited, not only the ones holding heroes, so
                // characters everywhere get fresh counters.
                for (int i = 0; i < AppData.Session.Map.Areas.Count; i++)
                {
                    MapArea map = AppData.Session.Map.Areas[i];

                    for (int h = 0; h < map.MapObjects.Count; h++)
                    {
                        MapObject mapObject = map.MapObjects[h];

                        if (mapObject.Type != MapObjectType.Character) continue;

                        // Hidden, dead or exited characters keep the counters they had.
                        if (mapObject.IsHidden || mapObject.IsDead || mapObject.IsExitedDungeon)
                            continue;

                        // Moves come from GetAttributeValueFromMapObject, so equipped items and
                        // temporary stat effects raise or lower the movement for the whole new
                        // turn.
                        mapObject.MovesRemaining = GetAttributeValueFromMapObject(AttributeId.Movement, mapObject);

                        if (mapObject.Type == MapObjectType.Character)
                        {
                            // Each character gets exactly one action per turn. The cleared flags
                            // are read elsewhere in this class: IsBlindedThisTurn keeps a monster
                            // out of the AI queue in CharacterHasMadeHisMove, and
                            // IsCharmedThisTurn makes a monster target its own friends. Clearing
                            // them here ends those effects.
                            mapObject.ActionsRemaining = 1;
                            mapObject.ItemsUsedThisTurn = 0;
                            mapObject.IsBlindedThisTurn = false;
                            mapObject.RetaliationBlade = false;
                            mapObject.IsCharmedThisTurn = false;
                        }
                    }


                    // Expiry uses two passes so the spell list is not changed while it is being
                    // iterated. The first pass collects spells whose longest Duration has passed,
                    // and the second tears them down and hands them back to the pool.
                    List<Spell> sp = AppData.Session.Map.Spells;
                    List<Spell> removal = new List<Spell>();
                    for (int i2 = 0; i2 < sp.Count; i2++)
                    {
                        Spell spell = sp[i2];

                        // maxSpellDuration ends as the largest Duration found in any script or
                        // subscript of the spell. A spell with no Duration value keeps 0 and is
                        // never removed here.
                        int maxSpellDuration = 0;
                        for (int z = 0; z < spell.PerEventScripts.Length; z++)
                        {
                            if (spell.PerEventScripts[z] == null)
                                continue;

                            SearchAndDisableSpellScripts(spell, spell.PerEventScripts[z], spell.TurnCreated, ref maxSpellDuration);
                        }

                        // For example, a spell created on turn 4 whose longest Duration is 3 is
                        // removed once Turn reaches 7.
                        if (maxSpellDuration > 0 && spell.TurnCreated + maxSpellDuration <= AppData.Session.Turn)
                            removal.Add(spell);
                    }


                    // Every reference the spell holds is cleared before AppData.SpellPool.Free.
                    // The recycled object then carries no caster, map, items, affected objects,
                    // scripts, subscribers or targets into its next use.
                    for (int i2 = 0; i2 < removal.Count; i2++)
                    {
                        removal[i2].Caster = null;
                        removal[i2].Items.Clear();
                        removal[i2].MapObjectsAffected.Clear();
                        removal[i2].MapRef = null;
                        for (int j = 0; j < removal[i2].PerEventScripts.Length; j++)
                        {
                            removal[i2].PerEventScripts[j] = null;
                        }
                        removal[i2].Subscribers.Clear();
                        removal[i2].Targets.Clear();

                        // The spell leaves the map's list before it is freed, so nothing on the
                        // map still points at a pooled object.
                        sp.Remove(removal[i2]);

                        // Returning the object to the pool allows later casts to reuse it.
                        AppData.SpellPool.Free(removal[i2]);
                    }
                }


                // The active object goes back to the hero whose turn it was. The checks below may
                // replace both references.
                AppData.Session.Data.ActiveMapObject = AppData.Session.HeroTurnRef;

                //Intervention attempt
                if (AppData.Session.Turn >= 15 &&
                    AppData.Session.Turn - AppData.Session.Azkallor.LastTurnIntervened > 2 &&
                    AppData.Session.Random.Next(0, 9) == 0 && AppData.Session.Azkallor.TimesIntervened < 6)
                {
                    // An intervention needs Turn 15 or later, more than 2 turns since the last
                    // one, fewer than 6 earlier interventions, and a Random.Next(0, 9) draw of 0.
                    // That draw has nine possible results (0 to 8), so each eligible turn has a 1
                    // in 9 chance. The turn is stored before summoning so the gap rule counts from
                    // here.
                    AppData.Session.Azkallor.LastTurnIntervened = AppData.Session.Turn;

                    ScriptComponent.SummonSphereOfJudgement(null);

                    AppData.Session.Azkallor.TimesIntervened++;

                }

                // A new leader is looked for when there is none, or when the current one is dead
                // or has left the dungeon.
                bool mustSearchNewLeader = false;
                if (AppData.Session.LeaderHeroRef != null)
                {
                    if (AppData.Session.LeaderHeroRef.IsDead ||
                        AppData.Session.LeaderHeroRef.IsExitedDungeon)
                    {
                        mustSearchNewLeader = true;
                    }
                }
                if (AppData.Session.LeaderHeroRef == null)
                    mustSearchNewLeader = true;

                if (mustSearchNewLeader == true)
                    SearchForNewLeader();


                // Because && binds tighter than ||, the turn hero is picked again in three cases:
                // in multiplayer, when the turn hero is dead, or when the turn hero and the active
                // object differ. The first hero in HeroRefs that is neither dead nor exited then
                // takes the turn. Both references stay null if no such hero exists.
                if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer ||
                    (AppData.Session.HeroTurnRef != null &&
                    AppData.Session.HeroTurnRef.IsDead ||
                    AppData.Session.HeroTurnRef != AppData.Session.Data.ActiveMapObject))
                {
                    AppData.Session.Data.ActiveMapObject = null;
                    AppData.Session.HeroTurnRef = null;

                    // Only the first eligible hero in list order is chosen.
                    for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                    {
                        if (!AppData.Session.HeroRefs[i].IsDead &&
                            !AppData.Session.HeroRefs[i].IsExitedDungeon)
                        {
                            AppData.Session.Data.ActiveMapObject = AppData.Session.HeroRefs[i];
                            AppData.Session.HeroTurnRef = AppData.Session.HeroRefs[i];
                            break;
                        }
                    }
                }

                //warn the party when time is running out
                if(AppData.Session.LeaderHeroRef != null)
                {
                    // The warnings are tied to exact remaining counts, 40 and 15, so each line is
                    // spoken on the single turn that reaches that count. With no limit the
                    // difference is negative and neither warning fires.
                    if (AppData.Session.MaxTurns - AppData.Session.Turn == 40)
                    {
                        ScriptComponent.CharacterTalk(AppData.Session.LeaderHeroRef, "Our time is running out, we need get moving!");
                    }
                    else if (AppData.Session.MaxTurns - AppData.Session.Turn == 15)
                        ScriptComponent.CharacterTalk(AppData.Session.LeaderHeroRef, "Time is almost up, we must hurry!");
                }
            }
        }

        /// <summary>
        /// Decrements the duration of a spell in a recursive way, and disable the scripts when the time is over
        /// </summary>
        /// <param name="spell">The currenct spell affected</param>
        /// <param name="scripts">The script to inspect for duration</param>
        /// <param name="turnCreated">The turn in which the spell was cast</param>
        /// <param name="maxSpellDuration">The longest duration found so far</param>
        static void SearchAndDisableSpellScripts(Spell spell, AdvancedScript[] scripts, int turnCreated, ref int maxSpellDuration)
        {
            // Walks the script tree depth first. Every script that has a Duration raises the
            // running maximum, and a script whose time has passed undoes the restriction it
            // applied.
            for (int s = 0; s < scripts.Length; s++)
            {
                string val = scripts[s].GetValue("Duration");
                if (val != null)
                {
                    // int.Parse throws FormatException for a Duration value that is not a whole
                    // number.
                    int duration = int.Parse(val);
                    maxSpellDuration = Math.Max(duration, maxSpellDuration);
                    // Expired means turnCreated + duration is at most the current turn. For
                    // example, a script created on turn 2 with Duration 3 counts as expired from
                    // turn 5.
                    if (turnCreated + duration <= AppData.Session.Turn)
                    {
                        switch (scripts[s].Id)
                        {
                            // Restrictions are counters on each affected object, indexed by the
                            // enum value. Undoing a spell lowers the named counter by one.
                            // IsAbleToMove and the related checks treat any value above 0 as
                            // restricted, so two overlapping restrictions of the same kind must
                            // both be undone before the object is free again.
                            case AdvancedScriptId.TargetSelfRestriction:
                                List<MapObject> mapObjects = null;
                                if (spell.MapObjectsAffected.TryGetValue(scripts[s], out mapObjects))
                                {
                                    // Enum.Parse is called case-insensitively. It throws when the
                                    // stored name does not match a SelfRestrictionId member.
                                    SelfRestrictionId value = (SelfRestrictionId)Enum.Parse(
                                        typeof(SelfRestrictionId), scripts[s].GetValue("SelfRestrictionId"), true);

                                    for (int i = 0; i < mapObjects.Count; i++)
                                    {
                                        mapObjects[i].SelfRestrictions[(int)value]--;
                                    }
                                }
                                break;
                            case AdvancedScriptId.TargetOthersRestriction:
                                mapObjects = null;
                                if (spell.MapObjectsAffected.TryGetValue(scripts[s], out mapObjects))
                                {
                                    OthersRestrictionsId value = (OthersRestrictionsId)Enum.Parse(
                                        typeof(OthersRestrictionsId), scripts[s].GetValue("OthersRestrictionsId"), true);

                                    for (int i = 0; i < mapObjects.Count; i++)
                                    {
                                        mapObjects[i].OthersRestrictions[(int)value]--;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                // Subscripts are searched whether or not this script has a Duration, and they
                // share the same running maximum.
                if (scripts[s].Subscripts != null)
                {
                    SearchAndDisableSpellScripts(spell, scripts[s].Subscripts, turnCreated, ref maxSpellDuration);
                }
            }
        }

        /// <summary>
        /// Start a game event
        /// </summary>
        /// <param name="id">The game event</param>
        /// <param name="subEventId">The sub event</param>
        public static void StartGameEvent(GameEventId id, SubGameEventId subEventId)
        {
            // The state becomes GameEvent for every id. Only the Azkalor event with the
            // AzkallorEnterDungeon sub-event produces a speech; every other pair leaves the state
            // set with nothing else done.
            AppData.Session.State = InGameStateId.GameEvent;

            switch (id)
            {
                case GameEventId.Azkalor:
                    switch (subEventId)
                    {
                        case SubGameEventId.AzkallorEnterDungeon:
                            AppData.Session.Azkallor.Speech("These dungeons will become your final resting place, Hahahah");
                            break;
                    }
                    break;
            }
        }


        /// <summary>
        /// Verify if the hero passed is the hero who has summoned the sphere
        /// of judgement, by having an empty intervention list, the game asume this function
        /// is called to check the hero turn
        /// </summary>
        /// <param name="playerIndex">The player index to check</param>
        public static bool IsMultiplayerHeroSummonedForSkullofFate(int playerIndex)
        {
            //so we have a single player invocation
            if (AppData.Session.Azkallor.InterventionHeroes.Count == 0)
            {
                // With no intervention target stored, the question falls back to whose turn it is.
                return IsMultiplayerHeroTurnForPlayerIndex(playerIndex);
            }

            // heroPlayer stays 0 when the targeted hero is not found in HeroRefs, so that case
            // answers as if player 0 had been targeted.
            byte heroPlayer = 0;
            //search for the hero who was targeted in the intervention
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                // Only the first intervention hero is looked at; BeginAzkallorIntervention stores
                // at most one.
                if (AppData.Session.Azkallor.InterventionHeroes[0] == AppData.Session.HeroRefs[i])
                {
                    heroPlayer = (byte)i;
                    break;
                }
            }

            //verify if the hero passed on is the target
            if (heroPlayer != playerIndex)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Verifies the hero given is the player hero
        /// </summary>
        /// <param name="playerIndex">The hero to check</param>
        public static bool IsMultiplayerHeroTurnForPlayerIndex(int playerIndex)
        {
            //Search for the current active hero
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                // Returns false only when the turn hero is found in HeroRefs at an index other
                // than playerIndex. If HeroTurnRef is null or not in the list, every player index
                // is accepted.
                if ((AppData.Session.HeroTurnRef == AppData.Session.HeroRefs[i]) &&
                     (playerIndex != i))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This function decrements the hero actions remaining, by default this is only
        /// decremented by 1
        /// </summary>
        /// <param name="hero">The hero whose action points will be decremented</param>
        public static void CharacterHasMadeHisMove(MapObject hero)
        {
            // Delegates with a cost of 1 and backtracking enabled.
            CharacterHasMadeHisMove(hero, 1, false);
        }


        /// <summary>
        /// This function decrements the hero actions remaining, by an amount
        /// </summary>
        /// <param name="hero">The hero whose action points will be decremented</param>
        /// <param name="actionPointsCost">How many points will be spent</param>
        /// <param name="ignoreBacktrack">Ignore the backtrack feature</param>
        public static void CharacterHasMadeHisMove(MapObject hero, int actionPointsCost, bool ignoreBacktrack)
        {
            // Acts only while the session is in its idle None state. A call during a battle, a
            // movement or a dialogue does nothing.
            if (AppData.Session.State != InGameStateId.None)
            {
                return;
            }
            // While the hero still has actions, the turn is not handed over. The rest of the
            // method runs only once ActionsRemaining has reached 0 or below.
            if (hero.ActionsRemaining > 0)
            {
                return;
            }

            // The pending spell, its holder and its targets are dropped so they do not carry over
            // to the next character.
            AppData.Session.Data.SpellTargets = null;
            AppData.Session.Data.SpellToCast = null;
            AppData.Session.Data.SpellHolderToCast = null;

            //hero backtrackn't, we need to activate the movement back to original positinn
            if (!ignoreBacktrack)
            {
                // Backtracking applies when the hero ended its move on a cell that another living,
                // still present hero occupies. The hero is then walked back along
                // LastPathHeroMoved to the nearest earlier cell free of other heroes.
                bool isOccupiedByHero = false;
                var list = TilesAt(hero.Position, hero.MapAreaRef);
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].IsDead || list[i].IsExitedDungeon)
                            continue;

                        if (list[i].Type == MapObjectType.Character &&
                            list[i].CharacterType == CharacterTypeId.Hero &&
                            list[i] != hero)
                        {
                            isOccupiedByHero = true;
                            break;
                        }
                    }
                }

                if (isOccupiedByHero)
                {
                    var path = new List<GridCell>();
                    int currentPosition = -1;

                    //Find current hero position in previous path
                    if (AppData.Session.Data.LastPathHeroMoved != null)
                    {
                        // The last path is scanned from its end to find the hero's cell.
                        // currentPosition becomes the index just before that cell. With a path [A,
                        // B, C, D] and the hero on D it becomes 2, which is cell C. If the hero
                        // stands on A it becomes -1 and no backtrack path is built.
                        for (int i = 0; i < AppData.Session.Data.LastPathHeroMoved.Count; i++)
                        {
                            var cell = AppData.Session.Data.LastPathHeroMoved[AppData.Session.Data.LastPathHeroMoved.Count - 1 - i];
                            if (cell == hero.Position)
                            {
                                currentPosition = AppData.Session.Data.LastPathHeroMoved.Count - 2 - i;
                                break;
                            }
                        }
                    }

                    //If we found where is the hero in this path, build a valid BT path
                    if (currentPosition != -1)
                    {
                        // Walks backwards from currentPosition. Cells still holding another hero
                        // are added and the walk goes on, and the first free cell is added and
                        // ends the walk. With C occupied and B free the path becomes [C, B]. If
                        // every earlier cell is occupied, the path holds only occupied cells and
                        // is still used.
                        for (int i = currentPosition; i >= 0; i--)
                        {
                            var cell = AppData.Session.Data.LastPathHeroMoved[i];

                            bool valid = true;
                            var list2 = TilesAt(cell, hero.MapAreaRef);
                            if (list2 != null)
                            {
                                for (int j = 0; j < list2.Count; j++)
                                {
                                    if (list2[j].IsDead || list2[j].IsExitedDungeon)
                                        continue;

                                    if (list2[j].Type == MapObjectType.Character &&
                                        list2[j].CharacterType == CharacterTypeId.Hero &&
                                        list2[j] != hero)
                                    {
                                        path.Add(cell);
                                        valid = false;
                                        break;
                                    }
                                }
                            }
                            if (valid)
                            {
                                path.Add(cell);
                                break;
                            }
                        }
                    }

                    if (path.Count > 0)
                    {
                        // The backtrack movement starts at waypoint 0 with the hero as the active
                        // object, and the method returns before any of the hand-over logic below.
                        AppData.Session.State = InGameStateId.MoveHeroBacktrackBegin;
                        AppData.Session.Data.ActiveMapObjectMovementPath = path;
                        AppData.Session.Data.MovementWaypointIndex = 0;
                        AppData.Session.Data.ActiveMapObject = hero;
                        return;
                    }
                }
            }

            //begin movement from heroes
            bool isHeroMoving = false;
            // allowLeaderToTest becomes true only when the heroes' phase is over and the monsters
            // may start. It stays false when all heroes have left the dungeon.
            bool allowLeaderToTest = false;
            bool allHeroesExitedDungeon = true;
            // allHeroesExitedDungeon is true only if every hero has IsExitedDungeon set. Dead
            // heroes that never left count as still inside.
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                if (AppData.Session.HeroRefs[i].IsExitedDungeon == false)
                {
                    allHeroesExitedDungeon = false;
                    break;
                }
            }


            // The block below picks who acts next among the heroes.
            if (allHeroesExitedDungeon == false)
            {
                bool mustTestSelectedHeroes = false;
                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                {
                    //In multiplayer change character all the time no matter what
                    if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                    {
                        // In multiplayer, the first hero that still has actions, is alive, is
                        // inside the dungeon and can move is offered through the
                        // ChangeCharacterTurn state.
                        if ((AppData.Session.HeroRefs[i].ActionsRemaining <= 0) ||
                                AppData.Session.HeroRefs[i].IsDead ||
                                AppData.Session.HeroRefs[i].IsExitedDungeon ||
                                (!IsAbleToMove(AppData.Session.HeroRefs[i])))
                        {
                            continue;
                        }

                        //ask for change character
                        AppData.Session.State = InGameStateId.ChangeCharacterTurn;
                        AppData.Session.Data.NextCharacterTurn = AppData.Session.HeroRefs[i];
                        isHeroMoving = true;
                        break;
                    }
                    else
                    {
                        //In single player just change character if the game really needs to
                        //check if there is no selected heroes left
                        if (AppData.Settings.IsEnabled(GameSettingsOptionId.AutofollowEnabled) == false ||
                            AppData.Session.Data.SelectedHeroes.Count == 0)
                        {
                            // In single player, with autofollow off or no selected heroes, any
                            // hero that can still act keeps the current flow. isHeroMoving is set,
                            // no state changes, and the monsters do not start.
                            if ((AppData.Session.HeroRefs[i].ActionsRemaining <= 0) ||
                                AppData.Session.HeroRefs[i].IsDead ||
                                AppData.Session.HeroRefs[i].IsExitedDungeon ||
                                (!IsAbleToMove(AppData.Session.HeroRefs[i])))
                            {
                                continue;
                            }

                            isHeroMoving = true;
                            break;
                        }
                        else
                        {
                            // With autofollow on and selected heroes present, a non-leader hero
                            // that is not blocking attacks and can still act means the companions
                            // still need their turn.
                            if (AppData.Session.HeroRefs[i].IsBlockingAttacksThisTurn == false &&
                                AppData.Session.HeroRefs[i] != AppData.Session.LeaderHeroRef &&
                                AppData.Session.HeroRefs[i].ActionsRemaining > 0 &&
                                AppData.Session.HeroRefs[i].IsDead == false &&
                                AppData.Session.HeroRefs[i].IsExitedDungeon == false &&
                                IsAbleToMove(AppData.Session.HeroRefs[i]))
                            {
                                mustTestSelectedHeroes = true;
                                break;
                            }
                        }
                    }
                }

                //force change to another character
                if (!isHeroMoving)
                {

                    // BeginCompanions is chosen only when such a companion exists and the leader
                    // has used up its actions.
                    if (mustTestSelectedHeroes &&
                        AppData.Session.LeaderHeroRef.ActionsRemaining <= 0)
                    {
                        AppData.Session.State = InGameStateId.BeginCompanions;
                    }
                    else
                    {
                        //Check if leader still exists
                        if (AppData.Session.LeaderHeroRef != null)
                        {
                            // The monster phase is allowed once the leader has no actions left or
                            // has left the dungeon. A missing leader keeps allowLeaderToTest
                            // false.
                            if (AppData.Session.LeaderHeroRef.ActionsRemaining <= 0 ||
                                AppData.Session.LeaderHeroRef.IsExitedDungeon)
                            {
                                allowLeaderToTest = true;
                            }
                        }
                        else
                            allowLeaderToTest = false;
                    }
                }
            }

            //begin movement from monsters
            if (allowLeaderToTest == true)
            {
                // Only areas that hold at least one living hero get a monster phase, and each such
                // area is listed once.
                List<MapArea> mapAreasWithMonsterTurn = new List<MapArea>();

                //compute once every area with hero
                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                {
                    if (AppData.Session.HeroRefs[i].IsDead == false && AppData.Session.HeroRefs[i].MapAreaRef != null &&
                        mapAreasWithMonsterTurn.Contains(AppData.Session.HeroRefs[i].MapAreaRef) == false)
                    {
                        mapAreasWithMonsterTurn.Add(AppData.Session.HeroRefs[i].MapAreaRef);
                    }
                }

                for (int i = 0; i < mapAreasWithMonsterTurn.Count; i++)
                {
                    MapArea map = mapAreasWithMonsterTurn[i];

                    for (int j = 0; j < map.MapObjects.Count; j++)
                    {
                        MapObject mapObject = map.MapObjects[j];

                        // A monster joins AppData.MonstersAIQueue only if it is a character, is
                        // awake and not restricted according to IsAbleToMove, has moves left, is
                        // alive, is not hidden and is not blinded this turn.
                        if (mapObject.CharacterType != CharacterTypeId.Monster)
                            continue;
                        if (mapObject.Type != MapObjectType.Character)
                            continue;
                        if (IsAbleToMove(mapObject) == false)
                            continue;
                        if (mapObject.MovesRemaining <= 0)
                            continue;
                        if (mapObject.IsDead == true)
                            continue;
                        if (mapObject.IsHidden)
                            continue;
                        if (mapObject.IsBlindedThisTurn == true)
                            continue;

                        AppData.MonstersAIQueue.Add(mapObject);
                    }
                }

                // The queue is filled across every listed area before any ordering takes place.
                if (AppData.MonstersAIQueue.Count > 0)
                {
                    AppData.Session.State = InGameStateId.BeginMinions;

                    //test for the closest monster from hero
                    List<MapObject> MinionsAiQueTemp = new List<MapObject>(14);

                    // Each round picks the queued monster with the smallest Manhattan distance to
                    // any attackable hero and moves it to the temporary list. Picking stops at 14
                    // monsters or when the queue is empty. Monsters at distances 3, 1 and 5 from
                    // the nearest hero are taken in the order 1, 3, 5.
                    while (AppData.MonstersAIQueue.Count > 0)
                    {
                        int closestDistance = int.MaxValue;
                        MapObject closerMonster = null;

                        //Find the closest monster to hero
                        for (int i = 0; i < AppData.MonstersAIQueue.Count; i++)
                        {
                            for (int h = 0; h < AppData.Session.HeroRefs.Count; h++)
                            {
                                if (CanTargetBeAttacked(AppData.Session.HeroRefs[h]) == false)
                                    continue;

                                // Manhattan distance is measured between anchor cells only, so the
                                // size of a large monster is ignored here.
                                int distance = Math.Abs(AppData.MonstersAIQueue[i].Position.X - AppData.Session.HeroRefs[h].Position.X);
                                distance += Math.Abs(AppData.MonstersAIQueue[i].Position.Y - AppData.Session.HeroRefs[h].Position.Y);
                                if (distance < closestDistance)
                                {
                                    closerMonster = AppData.MonstersAIQueue[i];
                                    closestDistance = distance;
                                }
                            }
                        }

                        if (closerMonster != null)
                        {
                            AppData.MonstersAIQueue.Remove(closerMonster);
                            MinionsAiQueTemp.Add(closerMonster);
                        }

                        //only 14 monsters per turn allowed in this game
                        if (MinionsAiQueTemp.Count >= 14)
                        {
                            break;
                        }
                    }

                    // Monsters beyond the 14 that were picked are dropped from this turn's queue.
                    AppData.MonstersAIQueue.Clear();

                    // The picked monsters go back into the queue in random order. Closeness
                    // decides which monsters act, but not the order in which they act.
                    while (MinionsAiQueTemp.Count > 0)
                    {
                        int random = AppData.Session.Random.Next(0, MinionsAiQueTemp.Count);
                        AppData.MonstersAIQueue.Add(MinionsAiQueTemp[random]);
                        MinionsAiQueTemp.RemoveAt(random);
                    }
                }
                else
                {
                    // No monster can act, so the turn ends at once.
                    AppData.Session.Data.ActiveMapObject = null;
                    AppData.Session.State = InGameStateId.RotateHourglassAndBeginNewTurn;
                }
            }
        }

        /// <summary>
        /// Finds the closest explored enemy the hero is able to attack
        /// </summary>
        /// <param name="hero">The hero looking for a target</param>
        /// <returns>The closest enemy, null if none was found</returns>
        public static MapObject HeroFindNearestMonsterToAttack(MapObject hero)
        {
            // Manhattan distance is measured from the hero's anchor cell. The comparison is
            // strict, so between equally close enemies the first one found is kept.
            int closestDistance = int.MaxValue;
            List<MapObject> enemies = AppHelpers.FindAllTeamEnemiesInRange(hero.MapAreaRef, hero.Team, hero);
            MapObject closestEnemy = null;

            for (int i = 0; i < enemies.Count; i++)
            {
                // Enemies on unexplored cells and enemies that cannot be attacked are skipped.
                if (!IsTileExplored(enemies[i].MapAreaRef, enemies[i].Position) || !CanTargetBeAttacked(enemies[i]))
                    continue;

                int distance = Math.Abs(enemies[i].Position.X - hero.Position.X) + Math.Abs(enemies[i].Position.Y - hero.Position.Y);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestEnemy = enemies[i];
                }
            }

            return closestEnemy;
        }

        /// <summary>
        /// Finds an attackable enemy of the unit in the given cell
        /// </summary>
        /// <param name="unit">The unit looking for enemies</param>
        /// <param name="cell">The cell to search</param>
        /// <returns>The enemy found, null if there is none</returns>
        public static MapObject FindEnemyInTile(MapObject unit, GridCell cell)
        {
            // Returns the first object in the cell's list that can be attacked and whose team is
            // an enemy of the unit's team. A cell outside the area gives null.
            var list = TilesAt(cell, unit.MapAreaRef);
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (CanTargetBeAttacked(list[i]) && AreEnemies(unit, list[i]))
                    {
                        return list[i];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the open cells next to every target of the monster, sorted by
        /// the distance to the monster, together with the target for each cell
        /// </summary>
        /// <param name="monsterAttacker">The attacking monster</param>
        /// <param name="sortedLocationsToTryToMoveTo">Receives the cells, closest first</param>
        /// <param name="heroToAttackAtCell">Receives the target for each cell</param>
        public static void FindBestSpotToAttackAHero(MapObject monsterAttacker, List<GridCell> sortedLocationsToTryToMoveTo, List<MapObject> heroToAttackAtCell)
        {
            // A charmed monster takes its own friends as targets; otherwise it takes its enemies.
            List<MapObject> targets = null;
            if (monsterAttacker.IsCharmedThisTurn)
            {
                targets = AppHelpers.FindAllTeamFriendsInRange(monsterAttacker.MapAreaRef, monsterAttacker.Team, monsterAttacker);
            }
            else
            {
                targets = AppHelpers.FindAllTeamEnemiesInRange(monsterAttacker.MapAreaRef, monsterAttacker.Team, monsterAttacker);
            }

            List<GridCell> surroundings = new List<GridCell>();
            List<MapObject> surroundingTargets = new List<MapObject>();

            //take all open tiles around the targets
            for (int i = 0; i < targets.Count; i++)
            {
                // Up to four open orthogonal cells are collected for each living, present and
                // visible target. surroundings and surroundingTargets are parallel lists, so entry
                // i of one always belongs with entry i of the other. A cell next to two targets
                // appears twice, once for each target.
                if (targets[i].IsDead || targets[i].IsExitedDungeon || targets[i].IsHidden)
                    continue;

                // IsTilePathBlocked treats cells outside the area and empty cells as blocked, so
                // only real open floor is offered.
                if (IsTilePathBlocked(monsterAttacker.MapAreaRef, targets[i].Position + new GridCell(-1, 0)) == false)
                {
                    surroundings.Add(targets[i].Position + new GridCell(-1, 0));
                    surroundingTargets.Add(targets[i]);
                }
                if (IsTilePathBlocked(monsterAttacker.MapAreaRef, targets[i].Position + new GridCell(1, 0)) == false)
                {
                    surroundings.Add(targets[i].Position + new GridCell(1, 0));
                    surroundingTargets.Add(targets[i]);
                }
                if (IsTilePathBlocked(monsterAttacker.MapAreaRef, targets[i].Position + new GridCell(0, 1)) == false)
                {
                    surroundings.Add(targets[i].Position + new GridCell(0, 1));
                    surroundingTargets.Add(targets[i]);
                }
                if (IsTilePathBlocked(monsterAttacker.MapAreaRef, targets[i].Position + new GridCell(0, -1)) == false)
                {
                    surroundings.Add(targets[i].Position + new GridCell(0, -1));
                    surroundingTargets.Add(targets[i]);
                }
            }

            //sort the tiles according to the attackers distance
            while (surroundings.Count > 0)
            {
                // Selection sort by GridCell.Distance to the attacker, closest first. Ties go to
                // the earlier entry.
                float closestDist = float.MaxValue;
                int closerIndex = 0;

                for (int i = 0; i < surroundings.Count; i++)
                {
                    float dist = GridCell.Distance(surroundings[i], monsterAttacker.Position);
                    if (dist < closestDist)
                    {
                        closerIndex = i;
                        closestDist = dist;
                    }
                }

                // The entry is moved from both parallel lists into both output lists together so
                // they stay aligned. The output lists are appended to, not cleared.
                sortedLocationsToTryToMoveTo.Add(surroundings[closerIndex]);
                heroToAttackAtCell.Add(surroundingTargets[closerIndex]);
                surroundings.RemoveAt(closerIndex);
                surroundingTargets.RemoveAt(closerIndex);
            }
        }

        /// <summary>
        /// Finds the closest explored target the monster is able to attack,
        /// a charmed monster looks for its own friends
        /// </summary>
        /// <param name="monster">The monster looking for a target</param>
        /// <returns>The closest target, null if none was found</returns>
        public static MapObject MonsterFindNearestHeroToAttack(MapObject monster)
        {
            // A charmed monster looks among its own friends, as in FindBestSpotToAttackAHero.
            int closestDistance = int.MaxValue;
            List<MapObject> targets = null;
            if (monster.IsCharmedThisTurn)
            {
                targets = AppHelpers.FindAllTeamFriendsInRange(monster.MapAreaRef, monster.Team, monster);
            }
            else
            {
                targets = AppHelpers.FindAllTeamEnemiesInRange(monster.MapAreaRef, monster.Team, monster);
            }

            MapObject closestTarget = null;
            for (int i = 0; i < targets.Count; i++)
            {
                // The monster itself is skipped, which matters when a charmed monster searches its
                // own side. Targets on unexplored cells are skipped too.
                if (targets[i] == monster || !CanTargetBeAttacked(targets[i]) ||
                    !IsTileExplored(targets[i].MapAreaRef, targets[i].Position))
                    continue;

                //measure from every tile the monster occupies
                for (int k = 0; k < monster.Size.Y; k++)
                {
                    // Distance is measured from every cell a large monster covers. A 2x2 monster
                    // at (0,0) is 1 away from a target at (2,1), through its cell (1,1).
                    for (int j = 0; j < monster.Size.X; j++)
                    {
                        int distance = Math.Abs(targets[i].Position.X - (monster.Position.X + j)) +
                            Math.Abs(targets[i].Position.Y - (monster.Position.Y + k));
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            closestTarget = targets[i];
                        }
                    }
                }
            }

            return closestTarget;
        }

        /// <summary>
        /// Inform the leader changed
        /// </summary>
        /// <param name="mapObject">The new leader</param>
        public static void PromoteToLeader(MapObject mapObject)
        {
            // Only the leader reference changes. The turn hero and the active object stay as they
            // are, unlike in SearchForNewLeader.
            AppData.Session.LeaderHeroRef = mapObject;
        }

        /// <summary>
        /// Search for a new leader
        /// </summary>
        public static void SearchForNewLeader()
        {
            // The leader is cleared first, so a party with no eligible hero ends up with no
            // leader.
            AppData.Session.LeaderHeroRef = null;

            // Heroes whose Id is not in this list, such as RangerSheila, are never picked. A party
            // made only of such heroes has no leader.
            string[] priority = { "Barbarian", "DwarfHero", "Wizard" };

            //search for the barbarian first, and the rest in the priority given
            for (int j = 0; j < priority.Length; j++)
            {
                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                {
                    MapObject mapObject = AppData.Session.HeroRefs[i];
                    if (mapObject.Id != priority[j]) continue;
                    if (mapObject.IsDead) continue;
                    if (mapObject.IsExitedDungeon) continue;

                    // The new leader also becomes the turn hero and the active object.
                    AppData.Session.LeaderHeroRef = mapObject;
                    AppData.Session.HeroTurnRef = AppData.Session.LeaderHeroRef;
                    AppData.Session.Data.ActiveMapObject = AppData.Session.LeaderHeroRef;
                    break;
                }

                if (AppData.Session.LeaderHeroRef != null)
                    break;
            }

            // The camera is centred only when a leader was found.
            if (AppData.Session.LeaderHeroRef != null)
                App.Singleton.MainPage.GameControl.MapControl.CenterToObject(AppData.Session.LeaderHeroRef, Controls.CenterAnimationId.Default);
        }


        /// <summary>
        /// Perform the retaliation attack logic
        /// </summary>
        public static void AttemptRetaliationAttack()
        {
            // A counter-attack happens only when the first defender has RetaliationBlade and
            // stands orthogonally next to the attacker. Defenders must not be empty.
            if (AppData.Session.Data.Defenders[0].RetaliationBlade &&
                IsInAttackDistance(AppData.Session.Data.Defenders[0], AppData.Session.Data.Attacker) == true)
            {
                MapObject attacker = AppData.Session.Data.Attacker;

                // IsRetaliationAttack marks this attack as a reply; AdvanceTurn clears it on the
                // next turn.
                AppData.Session.Data.IsRetaliationAttack = true;

                // The roles are swapped in the session's battle data. The defender becomes the
                // attacker with its own damage type and a default attack, and the former attacker
                // becomes the only defender.
                AppData.Session.Data.Attacker = AppData.Session.Data.Defenders[0];
                AppData.Session.Data.AttackDamageType = AppData.Session.Data.Defenders[0].DamageType;
                AppData.Session.Data.IsDefaultAttack = true;

                AppData.Session.Data.Defenders.Clear();
                AppData.Session.Data.Defenders.Add(attacker);


                AppData.Session.Data.AttackSkullsExtra = 0;
                // Melee attacks go straight to the BattleAttack state. Any other attack type plays
                // the attacker's sound, clears any projectiles in flight and launches one
                // projectile with no bounces.
                if (AppData.Session.Data.Attacker.AttackType == AttackType.Melee)
                {
                    AppData.Session.State = InGameStateId.BattleAttack;
                }
                else
                {
                    AppAudio.PlaySfx(AppData.Session.Data.Attacker.AttackSound);

                    AppData.Session.State = InGameStateId.Projectiles;
                    AppData.Session.Data.Projectiles.Clear();
                    Projectile p = LaunchProjectile(AppData.Session.Data.Attacker.Position, AppData.Session.Data.Defenders[0].Position, AppData.Session.Data.Attacker, AppData.Session.Data.Defenders[0], AppData.Session.Data.Attacker.MapAreaRef, 0);
                }
            }
        }


        /// <summary>
        /// Start the intervention to the game
        /// </summary>
        /// <param name="hero">The hero targeted by the intervention, may be null</param>
        /// <param name="id">The intervention kind</param>
        public static void BeginAzkallorIntervention(MapObject hero, AzkallorInterventionId id)
        {
            // Fades the screen, plays three sounds and prepares an empty dialogue from index 0.
            App.Singleton.MainPage.TurntoBlack(5);

            AppAudio.PlaySfx(SoundId.AzkallorIntervention);
            AppAudio.PlaySfx(SoundId.AzkallorInterventionAmbient);
            AppAudio.PlaySfx(SoundId.AzkallorInterventionSpecial);


            AppData.Session.State = InGameStateId.AzkallorInterventionFadeIn;
            // The target hero, if any, becomes the only InterventionHeroes entry.
            // IsMultiplayerHeroSummonedForSkullofFate reads the first entry, and a null hero
            // leaves the list empty.
            AppData.Session.Azkallor.InterventionHeroes.Clear();
            if (hero != null)
                AppData.Session.Azkallor.InterventionHeroes.Add(hero);

            AppData.Session.Azkallor.InterventionId = id;

            AppData.Session.Data.DialogueSpeeches.Clear();
            AppData.Session.Data.DialogueSpeechIndex = 0;
            AppData.Session.Data.SpeechStarted = false;
        }


        /// <summary>
        /// Verifies the given cells are within the range
        /// </summary>
        /// <param name="cell1">The first cell</param>
        /// <param name="cell2">the second cell</param>
        /// <param name="minRange">The minimum range</param>
        /// <param name="maxRange">The maximum range</param>
        /// <param name="allowDiagonals">Allow diagonal counting</param>
        public static bool AreCellsinRange(GridCell cell1, GridCell cell2, int minRange, int maxRange, bool allowDiagonals)
        {
            // The range is checked in two independent tests that share the same diagonal rule:
            // AreCellsWithinMinRange for the lower bound and AreCellsWithinMaxRange for the upper.
            if (!AreCellsWithinMinRange(cell1, cell2, minRange, allowDiagonals))
            {
                return false;
            }
            if (!AreCellsWithinMaxRange(cell1, cell2, maxRange, allowDiagonals))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Checks whether the cell are within the given minimum distanc value, must not be adjacent.
        /// </summary>
        /// <param name="cell1">The first cell.</param>
        /// <param name="cell2">The second cell.</param>
        /// <param name="distance">The minimum distance required.</param>
        /// <param name="allowDiagonals">Whether to check for diagonal distance as well.</param>
        public static bool AreCellsWithinMinRange(GridCell cell1, GridCell cell2, int distance, bool allowDiagonals)
        {
            // dx and dy are the gaps on each axis between the two cells.
            int dx = Math.Abs(cell1.X - cell2.X);
            int dy = Math.Abs(cell1.Y - cell2.Y);
            // For cells in the same column only the vertical gap counts, and for cells in the same
            // row only the horizontal gap. With distance 2, (0,0) to (0,1) fails and (0,0) to
            // (0,3) passes. With distance 0 every pair on a shared line passes, including a cell
            // compared with itself.
            if (cell1.X == cell2.X)
            {
                if (dy < distance)
                {
                    return false;
                }
            }
            else if (cell1.Y == cell2.Y)
            {
                if (dx < distance)
                {
                    return false;
                }
            }
            else
            {
                // For cells on neither shared line, both axis gaps must reach the distance and
                // diagonals must be allowed. With distance 2, (0,0) to (2,1) fails because dy is
                // only 1.
                if (dx < distance || dy < distance)
                {
                    return false;
                }
                if (!allowDiagonals)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Check if the given cells are within distance
        /// </summary>
        /// <param name="cell1">The first cell</param>
        /// <param name="cell2">The second cell</param>
        /// <param name="distance">The distance to be in</param>
        /// <param name="allowDiagonals">Whether to allow diagonal counting or not</param>
        public static bool AreCellsWithinMaxRange(GridCell cell1, GridCell cell2, int distance, bool allowDiagonals)
        {
            // With diagonals allowed, the allowed area is a square in which both axis gaps are
            // within the distance, so (0,0) to (2,2) passes with distance 2.
            if (allowDiagonals == true)
            {
                if ((Math.Abs(cell1.X - cell2.X) <= distance) && (Math.Abs(cell1.Y - cell2.Y) <= distance))
                    return true;
            }
            else
            {
                // Without diagonals the cells must also share a row or a column. The allowed area
                // becomes a plus shape, so (0,0) to (2,2) fails while (0,0) to (0,2) passes.
                if ((Math.Abs(cell1.X - cell2.X) <= distance) && (Math.Abs(cell1.Y - cell2.Y) <= distance))
                {
                    if ((cell1.X == cell2.X) || (cell1.Y == cell2.Y))
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Check if the two objects have Line-of-sight
        /// </summary>
        /// <param name="start">The NPC.</param>
        /// <param name="end">The destination.</param>
        /// <param name="map">The game.</param>
        public static bool HasLineofSight(GridCell start, GridCell end, MapArea map)
        {
            // A cell always sees itself.
            if (start == end)
            {
                return true;
            }

            // Both ends are converted to area-relative coordinates so they can index the flat
            // Tiles array.
            var testStart = AppHelpers.GetRelativePosition(start, map);
            var testEnd = AppHelpers.GetRelativePosition(end, map);

            // Bresenham line calculation.
            bool steep = Math.Abs(testEnd.Y - testStart.Y) > Math.Abs(testEnd.X - testStart.X);
            // Bresenham line. For steep lines the axes are swapped, so x always advances by one
            // cell per step and y follows the accumulated error.
            if (steep)
            {
                var temp = new GridCell(testStart.X, testStart.Y);
                testStart = new GridCell(temp.Y, temp.X);
                temp = testEnd;
                testEnd = new GridCell(temp.Y, temp.X);
            }
            // deltaError grows the error by the minor-axis gap each step, and deltaX is subtracted
            // whenever y moves.
            int deltaX = Math.Abs(testEnd.X - testStart.X);
            int deltaY = Math.Abs(testEnd.Y - testStart.Y);
            int error = 0;
            int deltaError = deltaY;
            int yStep = 0;
            int xStep = 0;
            int y = testStart.Y;
            int x = testStart.X;
            if (testStart.Y < testEnd.Y)
            {
                yStep = 1;
            }
            else
            {
                yStep = -1;
            }

            if (testStart.X < testEnd.X)
            {
                xStep = 1;
            }
            else
            {
                xStep = -1;
            }

            int mapCellX = 0;
            int mapCellY = 0;
            // Every cell after the start, up to and including the end, is tested. The start cell
            // itself is never tested.
            while (x != testEnd.X)
            {
                x = x + xStep;
                error += deltaError;
                // Tracing (0,0) to (4,2): deltaX 4 and deltaY 2 give the cells (1,0), (2,1), (3,1)
                // and (4,2). y moves only on steps where 2 * error is above 4.
                if (2 * error > deltaX)
                {
                    y = y + yStep;
                    error -= deltaX;
                }

                if (steep)
                {
                    mapCellX = y;
                    mapCellY = x;
                }
                else
                {
                    mapCellX = x;
                    mapCellY = y;
                }

                // A cell with no objects at all counts as blocking, so sight never passes through
                // void cells. Precondition: both cells lie inside the area, because the index is
                // used directly.
                int index = mapCellY * map.Width + mapCellX;
                var list = map.Tiles[index];
                if (list.Count == 0)
                {
                    return false;
                }

                for (int j = 0; j < list.Count; j++)
                {
                    // IsSightBlocker is used here, so hidden objects and open doors do not block
                    // sight.
                    if (IsSightBlocker(list[j]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }



        /// <summary>
        /// Create a project and shot it towards a target
        /// </summary>
        /// <param name="startPosition">The cell the projectile starts at</param>
        /// <param name="endPosition">The cell the projectile flies to</param>
        /// <param name="attacker">The shooter</param>
        /// <param name="defender">The target</param>
        /// <param name="mapArea">The map area of the projectile</param>
        /// <param name="maxBounces">How many times the projectile may bounce</param>
        /// <returns>The created Projectile</returns>
        public static Projectile LaunchProjectile(GridCell startPosition, GridCell endPosition, MapObject attacker, MapObject defender, MapArea mapArea, int maxBounces)
        {
            // The projectile is registered in the session list and with the map control for
            // drawing.
            Projectile projectile = new Projectile();
            projectile.StartPosition = startPosition;
            projectile.EndPosition = endPosition;
            // The flight time is the straight distance in cells divided by 8. A shot across 4
            // cells has a TimeLength of 0.5.
            projectile.TimeLength = Vector2.Distance(
                new Vector2(startPosition.X, startPosition.Y),
                new Vector2(endPosition.X, endPosition.Y)) / 8f;
            projectile.MapAreaRef = mapArea;
            projectile.Target = defender;
            projectile.MaxBounces = maxBounces;
            projectile.TimeCreated = AppFunctionsManager.Time;
            projectile.Creator = attacker;
            // Callers clear AppData.Session.Data.Projectiles before launching, so this is usually
            // the only entry.
            AppData.Session.Data.Projectiles.Add(projectile);
            App.Singleton.MainPage.GameControl.MapControl.CreateProjectile(projectile);
            return projectile;
        }



        /// <summary>
        /// Check if a single hero is able to move
        /// </summary>
        /// <param name="unit">The unit to test</param>
        public static bool IsAbleToMove(MapObject unit)
        {
            // Restrictions are counters indexed by SelfRestrictionId. Any positive All or Movement
            // count stops movement.
            if (unit.IsDead == true)
                return false;
            if (unit.SelfRestrictions[(int)SelfRestrictionId.All] > 0)
                return false;
            if (unit.SelfRestrictions[(int)SelfRestrictionId.Movement] > 0)
                return false;
            // Monsters also need IsMonsterAwake, which TraverseVisibilityLoop sets when their cell
            // is reached.
            if (unit.CharacterType == CharacterTypeId.Monster && unit.IsMonsterAwake == false)
                return false;
            return true;
        }

        /// <summary>
        /// Check if a selected unit is able to attack
        /// </summary>
        /// <param name="unit">The unit to test</param>
        public static bool IsAbleToAttack(MapObject unit)
        {
            // As in IsAbleToMove, but the Attacking counter is checked instead of Movement, and
            // monsters need not be awake.
            if (unit.IsDead == true)
                return false;
            if (unit.SelfRestrictions[(int)SelfRestrictionId.All] > 0)
                return false;
            if (unit.SelfRestrictions[(int)SelfRestrictionId.Attacking] > 0)
                return false;
            return true;
        }

        /// <summary>
        /// Check if the selected hero is able to cast spells
        /// </summary>
        /// <param name="unit">The hero to test</param>
        public static bool IsAbleToCastSpells(MapObject unit)
        {
            // As in IsAbleToMove, but the CastSpells counter is checked instead of Movement.
            if (unit.IsDead == true)
                return false;
            if (unit.SelfRestrictions[(int)SelfRestrictionId.All] > 0)
                return false;
            if (unit.SelfRestrictions[(int)SelfRestrictionId.CastSpells] > 0)
                return false;
            return true;
        }


        /// <summary>
        /// Get an attribute value or stat for a character. Equipped items and temporary effects are taken into account
        /// </summary>
        /// <param name="id">The attribute identification to search modify</param>
        /// <param name="mapObject">The character to get the attribute from.</param>
        public static int GetAttributeValueFromMapObject(AttributeId id, MapObject mapObject)
        {
            // The result is the base stat, plus every temporary effect for this attribute, plus
            // the matching item attribute of each holder in the Equipment, Determination or
            // Willpower slot. Movement 6 with a temporary -2 and an item giving +1 returns 5.
            // Attributes not named in this chain, such as MinimumAttack, start from 0 and come
            // only from effects and items.
            int value = 0;

            if (id == AttributeId.Defense)
            {
                value = mapObject.Defense;
            }
            else if (id == AttributeId.Life)
            {
                value = mapObject.Life;
            }
            else if (id == AttributeId.Mind)
            {
                value = mapObject.Mind;
            }
            else if (id == AttributeId.Movement)
            {
                value = mapObject.Movement;
            }
            else if (id == AttributeId.SaveVsTraps)
            {
                value = mapObject.SaveVsMagic;
            }
            else if (id == AttributeId.SaveVsDeath)
            {
                value = mapObject.SaveVsDeath;
            }
            else if (id == AttributeId.Attack)
            {
                value = mapObject.Attack;
            }

            // Every temporary effect for this attribute is added, and negative amounts lower the
            // value.
            for (int j = 0; j < mapObject.TemporaryStatEffects.Count; j++)
            {
                if (mapObject.TemporaryStatEffects[j].AttributeId != id)
                    continue;

                value += mapObject.TemporaryStatEffects[j].Amount;
            }

            // Only these three slots count; belt holders never change attributes.
            for (int j = 0; j < mapObject.Items.Count; j++)
            {
                if (mapObject.Items[j].Slot == EquipedSlot.Equipment ||
                    mapObject.Items[j].Slot == EquipedSlot.Determination ||
                    mapObject.Items[j].Slot == EquipedSlot.Willpower)
                {
                    ItemComponent item = mapObject.Items[j].Object.GetComponent<ItemComponent>();
                    if (item != null)
                    {
                        // item.Attributes is indexed by the AttributeId value, so it needs an
                        // entry for every id passed in.
                        value += item.Attributes[(int)id].Value;
                    }
                }
            }

            return value;
        }


        /// <summary>
        /// This wol check if the object received in parameter is a trap
        /// and if the trap can be disarmed
        /// </summary>
        /// <param name="mapObject">The map object to check</param>
        public static bool IsTrapAndCanBeDisarmed(MapObject mapObject)
        {
            // Only a visible trap that has not been disarmed can be disarmed.
            if (mapObject.Type != MapObjectType.Trap)
            {
                return false;
            }
            if (mapObject.IsHidden)
            {
                return false;
            }
            if (mapObject.IsDisarmed)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Checks if a team is enemy of another team.
        /// </summary>
        /// <param name="team1">The team1.</param>
        /// <param name="team2">The team2.</param>
        public static bool AreEnemies(string team1, string team2)
        {
            // Looks up team1's entry and checks whether its Enemies list names team2, which must
            // also exist in Teams. The relation is one-way: it depends only on team1's list.
            var array = AppData.Session.Teams;
            for (int i = 0; i < array.Length; i++)
            {
                var troop1 = array[i];
                if (team1 == troop1.Name)
                {
                    for (int j = 0; j < array.Length; j++)
                    {
                        var troop2 = array[j];
                        if (team2 == troop2.Name)
                        {
                            // Enemy names are compared with the found team's Name, so both teams
                            // must be registered in Teams for a match.
                            for (int k = 0; k < troop1.Enemies.Length; k++)
                            {
                                if (troop1.Enemies[k] == troop2.Name)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if a team is ally of another team.
        /// </summary>
        /// <param name="team1">The team1.</param>
        /// <param name="team2">The team2.</param>
        public static bool AreFriends(string team1, string team2)
        {
            // A team is always its own friend, even when it is not listed in Teams.
            var array = AppData.Session.Teams;
            if (team1 == team2)
            {
                return true;
            }
            for (int i = 0; i < array.Length; i++)
            {
                var troop1 = array[i];
                if (team1 == troop1.Name)
                {
                    for (int j = 0; j < array.Length; j++)
                    {
                        var troop2 = array[j];
                        if (team2 == troop2.Name)
                        {
                            for (int k = 0; k < troop1.Allies.Length; k++)
                            {
                                if (troop1.Allies[k] == troop2.Name)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Determine if 2 units are enemies with each other.
        /// </summary>
        /// <param name="unitA">The unit A.</param>
        /// <param name="unitB">The unit B.</param>
        public static bool AreEnemies(MapObject unitA, MapObject unitB)
        {
            // Delegates to the team-name overload, so the result depends on unitA's Enemies list.
            return AreEnemies(unitA.Team, unitB.Team);
        }

        /// <summary>
        /// Checkif a tile has holes to jumb.
        /// </summary>
        /// <param name="map">The map.</param>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        public static bool IsTileJumbable(MapArea map, int x, int y)
        {
            // An empty cell counts as jumpable, and so does a cell holding an object whose Id is
            // exactly Deephole.
            var list = AppHelpers.FindMapbojectsOnTile(map, x, y);

            if (list.Count == 0)
                return true;

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == "Deephole")
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Determine if 2 units are allies with each other.
        /// </summary>
        /// <param name="unitA">The unit A.</param>
        /// <param name="unitB">The unit B.</param>
        public static bool AreFriends(MapObject unitA, MapObject unitB)
        {
            // Compares team names only; the Teams table is not read.
            if (unitA.Team == unitB.Team)
            {
                return true;
            }
            return false;
        }


        #region Battle System


        /// <summary>
        /// Verifies that the characters in given cell is attackable.
        /// </summary>
        /// <param name="attacker">The supposed attacker.</param>
        /// <param name="cell">The cell to find units.</param>
        public static bool IsCellAttackable(MapObject attacker, GridCell cell)
        {
            // A unit with no actions left cannot attack any cell.
            if (attacker.ActionsRemaining <= 0) return false;

            // The cell index is used directly, so the cell must lie inside the attacker's area.
            var list = attacker.MapAreaRef.Tiles[AppHelpers.GetSingleMapRelativeIndex(cell, attacker.MapAreaRef)];

            for (int i = 0; i < list.Count; i++)
            {
                // The first object that CanAttack accepts is enough for a true result.
                if (CanAttack(attacker, list[i]) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Verifies that the characters amongst the map objects are in a adjacent,
        /// it not counts for diagnoal distance
        /// </summary>
        /// <param name="attacker">The attacker</param>
        /// <param name="defender">The defender</param>
        public static bool IsInAttackDistance(MapObject attacker, MapObject defender)
        {
            // Only the four orthogonal neighbours of the attacker's anchor cell count. The other
            // cells of large objects and all diagonal cells are ignored.
            if (attacker.Position + new GridCell(1, 0) == defender.Position)
                return true;
            if (attacker.Position + new GridCell(0, 1) == defender.Position)
                return true;
            if (attacker.Position + new GridCell(-1, 0) == defender.Position)
                return true;
            if (attacker.Position + new GridCell(0, -1) == defender.Position)
                return true;

            return false;
        }

        /// <summary>
        /// Calculates whether the specified object can be attacked or not.
        /// </summary>
        /// <param name="target">The possible target</param>
        public static bool CanTargetBeAttacked(MapObject target)
        {
            // Only visible, living characters that are still in the dungeon can be targeted.
            // Treasures, doors, traps and other object types never can.
            if (target.IsHidden)
            {
                return false;
            }
            if (target.Type != MapObjectType.Character)
            {
                return false;
            }
            if (target.IsDead)
            {
                return false;
            }
            if (target.IsExitedDungeon)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Calculates whether the position has a visible, undisarmed trap.
        /// </summary>
        /// <param name="cell">The cell.</param>
        /// <param name="mapArea">The map area.</param>
        public static bool TileHasVisibleUndisarmedTrap(GridCell cell, MapArea mapArea)
        {
            // Cells outside the area give false. A trap the player has not seen does not count.
            var list = TilesAt(cell, mapArea);
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Type == MapObjectType.Trap &&
                        list[i].IsHidden == false &&
                        list[i].IsDisarmed == false)
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Calculates whether the cell has an mapobject of the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="mapArea">The map area.</param>
        public static bool TileHasMapobjectType(MapObjectType type, GridCell cell, MapArea mapArea)
        {
            // Returns true on the first object of the given type. Hidden and dead objects count
            // too.
            var list = TilesAt(cell, mapArea);
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Type == type)
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Returns true when the cell holds a living character whose team the checker's team lists
        /// as an enemy. Hidden characters still count, and cells outside the area give false.
        /// </summary>
        public static bool TileHasEnemyUnity(MapObject checker, GridCell cell)
        {
            var list = TilesAt(cell, checker.MapAreaRef);
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Type == MapObjectType.Character &&
                        AreEnemies(checker, list[i]) == true &&
                        list[i].IsDead == false)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Check if the attacker can attack this object in the next turn
        /// Given his movements are not capped.
        /// </summary>
        /// <param name="attacker">The attacker.</param>
        /// <param name="defender">The defender.</param>
        public static bool CanCreatureAttackInNextMove(MapObject attacker, MapObject defender)
        {
            // A quick first test: the defender must lie within a square of Movement +
            // AttackMaxRange cells around the attacker, or no path search is made.
            if (!AreCellsWithinMaxRange(
                attacker.Position,
                defender.Position,
                attacker.Movement + attacker.AttackMaxRange,
                true))
            {
                return false;
            }

            // The open orthogonal cells around the defender are the places from which a melee
            // attack could be made.
            List<GridCell> surroundings = new List<GridCell>();

            //take all open tiles around the defenders
            if (IsTilePathBlocked(defender.MapAreaRef, defender.Position + new GridCell(-1, 0)) == false)
                surroundings.Add(defender.Position + new GridCell(-1, 0));
            if (IsTilePathBlocked(defender.MapAreaRef, defender.Position + new GridCell(1, 0)) == false)
                surroundings.Add(defender.Position + new GridCell(1, 0));
            if (IsTilePathBlocked(defender.MapAreaRef, defender.Position + new GridCell(0, 1)) == false)
                surroundings.Add(defender.Position + new GridCell(0, 1));
            if (IsTilePathBlocked(defender.MapAreaRef, defender.Position + new GridCell(0, -1)) == false)
                surroundings.Add(defender.Position + new GridCell(0, -1));


            //sort the tiles accoding to the attackers distance
            List<GridCell> sorted = new List<GridCell>();
            // Selection sort by GridCell.Distance to the attacker, closest first. Remove takes out
            // the first cell equal to the chosen one.
            while (surroundings.Count > 0)
            {
                float closestDist = float.MaxValue;
                GridCell closerCell = new GridCell(0, 0);

                for (int i = 0; i < surroundings.Count; i++)
                {
                    float dist = GridCell.Distance(surroundings[i], attacker.Position);
                    if (dist < closestDist)
                    {
                        closerCell = surroundings[i];
                        closestDist = dist;
                    }
                }

                surroundings.Remove(closerCell);
                sorted.Add(closerCell);
            }

            //place the defender's position too
            sorted.Add(defender.Position);

            // The defender's own cell has just been added as the last candidate.
            bool canBeAttacked = false;

            //test the sorted cells for attackable positions
            List<PathFinderNode> path = null;
            // Each candidate is searched with A* without diagonals, with friendly units ignored
            // and the length cap off. The first candidate with a path makes the answer true.
            for (int i = 0; i < sorted.Count; i++)
            {
                //find the shortest path
                FunctionResultId result = FindAStarPathBetweenTiles(attacker.MapAreaRef, attacker, sorted[i], attacker.Position,
                    false, attacker.MovesRemaining, false, true, out path, false);

                if (result == FunctionResultId.Succesfull)
                {
                    return true;
                }
            }

            //not attackable, test for going throgh blocked tiles, but not exiting the edge
            if (!canBeAttacked)
            {
                //find the shortest path
                FunctionResultId result2 = FindAStarPathBetweenTiles(attacker.MapAreaRef, attacker, defender.Position, attacker.Position,
                    false, attacker.MovesRemaining, true, out path, false);
                // The fallback search runs straight to the defender while ignoring characters and
                // treasures.
                GridCell nextPosition = new GridCell(0, 0);
                if (result2 == FunctionResultId.Succesfull)
                {
                    // Path lists run from the end back to the start, so path[0] is the attacker's
                    // own cell and path[1] its first step. Adding the area offset gives the
                    // absolute cell. The answer is true when that step is not blocked once
                    // friendly units are ignored.
                    nextPosition = new GridCell(attacker.MapAreaRef.X + path[1].X, attacker.MapAreaRef.Y + path[1].Y);
                }

                if (result2 == FunctionResultId.Succesfull &&
                    !IsTilePathBlocked(attacker.MapAreaRef, nextPosition, false, true, attacker))
                {
                    return true;
                }
            }

            //Big creatures test
            if (!canBeAttacked)
            {
                // For large defenders, every cell they cover is tried as a destination.
                var list2 = TilesAt(defender.Position, attacker.MapAreaRef);
                if (list2 != null)
                {
                    for (int i = 0; i < list2.Count; i++)
                    {
                        if (list2[i].Size.X <= 1 && list2[i].Size.Y <= 1) continue;

                        for (int j = 0; j < list2[i].Size.Y; j++)
                        {
                            for (int k = 0; k < list2[i].Size.X; k++)
                            {
                                //find the shortest path
                                FunctionResultId result2 = FindAStarPathBetweenTiles(attacker.MapAreaRef, attacker, list2[i].Position + new GridCell(k, j), attacker.Position,
                                    false, attacker.MovesRemaining, false, true, out path, false);

                                if (result2 == FunctionResultId.Succesfull)
                                {
                                    return true;
                                }
                            }

                            if (canBeAttacked)
                                break;
                        }
                        if (canBeAttacked)
                            break;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Return whether you can attack with a specified attacker
        /// </summary>
        /// <param name="attacker">The monster to attack with.</param>
        /// <param name="defender">The target.</param>
        public static bool CanAttack(MapObject attacker, MapObject defender)
        {
            // Calls the full overload and discards the sight and range flags.
            bool hasRange = false;
            bool hasSight = false;
            return CanAttack(attacker, defender, ref hasSight, ref hasRange);
        }


        /// <summary>
        /// Verify if the target can be attacked
        /// </summary>
        /// <param name="attacker">The attacker</param>
        /// <param name="defender">The target</param>
        public static bool IsTargetAttackable(MapObject attacker, MapObject defender)
        {
            // The target must be attackable and the attacker able to attack.
            if (!CanTargetBeAttacked(defender))
                return false;

            if (!IsAbleToAttack(attacker))
                return false;

            // A pair of friends may fight when either side is charmed this turn. In every other
            // case the two must be enemies by AreEnemies.
            if (!(attacker.IsCharmedThisTurn || defender.IsCharmedThisTurn) || !AreFriends(attacker, defender))
            {
                if (!AreEnemies(attacker, defender))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Verify if the target is in attack range
        /// </summary>
        /// <param name="attacker">The attacker</param>
        /// <param name="defender">The target</param>
        public static bool IsInAttacRange(MapObject attacker, MapObject defender)
        {
            // allowMelee is passed as allowDiagonals. Ranged attackers reach diagonal cells within
            // a square, while any other attack type reaches only along rows and columns.
            bool allowMelee = false;
            if (attacker.AttackType == AttackType.Ranged)
            {
                allowMelee = true;
            }
            if (!AreMapObjectsWithinDistance(attacker, defender, attacker.AttackMaxRange, allowMelee))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Return whether you can attack with a specified attacker
        /// </summary>
        /// <param name="attacker">The monster to attack with.</param>
        /// <param name="defender">The target.</param>
        /// <param name="hasSight">Set to false when the target is out of sight</param>
        /// <param name="hasRange">Set to false when the target is out of range</param>
        public static bool CanAttack(MapObject attacker, MapObject defender, ref bool hasSight, ref bool hasRange)
        {
            // Both flags start true, and only the test that fails clears its own flag, so callers
            // can tell a range problem from a sight problem.
            hasRange = true;
            hasSight = true;

            if (!IsTargetAttackable(attacker, defender))
                return false;

            bool allowMelee = false;
            if (attacker.AttackType == AttackType.Ranged)
            {
                allowMelee = true;
            }
            // Range is measured over every cell of both objects.
            if (!AreMapObjectsWithinDistance(attacker, defender, attacker.AttackMaxRange, allowMelee))
            {
                hasRange = false;
                return false;
            }

            // Sight is checked only between the two anchor cells.
            if (!HasLineofSight(attacker.Position, defender.Position, attacker.MapAreaRef))
            {
                hasSight = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rolls the attack dice.
        /// </summary>
        /// <param name="attacker">The attacker.</param>
        /// <returns>The number of skulls rolled</returns>
        public static int RollAttackDice(MapObject attacker)
        {
            // The number of dice is the effective Attack value. AttackPower and
            // AppConstants.AttackDiceSides are passed through to RollDice.
            var game = attacker.MapAreaRef.MapRef.GameRef;
            int number = GetAttributeValueFromMapObject(AttributeId.Attack, attacker);
            // The effective MinimumAttack, from temporary effects and items only, is then added to
            // the rolled result.
            int rollResult = game.RollDice(number, attacker.AttackPower, AppConstants.AttackDiceSides);
            rollResult += GetAttributeValueFromMapObject(AttributeId.MinimumAttack, attacker);
            // Temporary Attack effects are told they were used, with the OnAttributeUsage kind.
            attacker.UseTemporaryAttribute(AttributeId.Attack, TemporaryStatEffectUsageId.OnAttributeUsage);

            return rollResult;
        }


        /// <summary>
        /// Rolls the defensive dice.
        /// </summary>
        /// <param name="defender">The defender.</param>
        /// <param name="damageType">Target is resisting physical or magical attack.</param>
        public static int RollDefenceShields(MapObject defender, DamageType damageType)
        {
            // The damage type decides what defends. Physical damage is met with Defense dice,
            // magical damage with a single Mind roll, and chaotic or other types get no defence at
            // all.
            var game = defender.MapAreaRef.MapRef.GameRef;
            int rollResult = 0;
            switch (damageType)
            {
                // Physical defence mirrors the attack roll: Defense dice with DefensePower, plus
                // MinimumDefense, then the temporary Defense effects are told they were used.
                case DamageType.Physical:
                    rollResult = defender.MapAreaRef.MapRef.GameRef.RollDice(GetAttributeValueFromMapObject(AttributeId.Defense, defender), defender.DefensePower, AppConstants.DefenceDiceSides);
                    rollResult += GetAttributeValueFromMapObject(AttributeId.MinimumDefense, defender);
                    defender.UseTemporaryAttribute(AttributeId.Defense, TemporaryStatEffectUsageId.OnAttributeUsage);
                    break;
                case DamageType.Magical:
                    // A successful Mind roll counts as one shield. ReceiveDamage turns any shield
                    // against magical damage into a full resist.
                    if (game.RollBooleanDice(GetAttributeValueFromMapObject(AttributeId.Mind, defender), AppConstants.MagicResistanceDiceSides))
                    {
                        rollResult = 1;
                    }
                    defender.UseTemporaryAttribute(AttributeId.Mind, TemporaryStatEffectUsageId.OnAttributeUsage);
                    break;
                // Chaotic damage always returns 0 shields.
                case DamageType.Chaotic:
                    break;
                default:
                    break;
            }
            return rollResult;
        }


        /// <summary>
        /// Proccess the attack roll results
        /// </summary>
        /// <param name="attacker">The attacker</param>
        /// <param name="defender">The defender</param>
        /// <param name="attackerSkulls">The skulls rolled by the attacker</param>
        /// <param name="defenderShields">The shields rolled by the defender</param>
        public static void ProccessAttackResults(MapObject attacker, MapObject defender, int attackerSkulls, int defenderShields)
        {
            var game = attacker.MapAreaRef.MapRef.GameRef;
            // The net value (skulls minus shields) is passed on as damage with no further defence
            // roll. ReceiveDamage raises a negative value to 0, so 2 skulls against 3 shields
            // deals nothing.
            ReceiveDamage(attacker, defender, attackerSkulls - defenderShields, attacker.DamageTypeFinal, false);
            if (defender.DeathCheatTimer > 0f)
            {
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(
                    String.Format("{0}!", attackerSkulls - defenderShields), defender.Position);
            }
        }


        /// <summary>
        /// Calculates the total dice rolling. The attackers attack rating is used for this.
        /// </summary>
        /// <param name="attacker">The attacker.</param>
        /// <param name="defender">The defender.</param>
        /// <param name="attackMultiplier">The attack multiplier.</param>
        /// <param name="defenseMultiplier">The defense multiplier.</param>
        public static void AttackCharacter(MapObject attacker, MapObject defender, int attackMultiplier, int defenseMultiplier)
        {
            var game = attacker.MapAreaRef.MapRef.GameRef;
            // Skulls are multiplied by attackMultiplier before the defender rolls, so a multiplier
            // of 2 turns 3 skulls into 6.
            int attackerSkulls = RollAttackDice(attacker);
            attackerSkulls *= attackMultiplier;
            // The defender rolls shields inside ReceiveDamage. The number is shown only when
            // damage after shields is positive.
            int damageDealt = ReceiveDamage(attacker, defender, attackerSkulls, attacker.DamageTypeFinal, true);
            if (damageDealt > 0)
            {
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(string.Format("{0}!", damageDealt), defender.Position);
            }
        }

        /// <summary>
        /// Deals damage to a character.
        /// </summary>
        /// <param name="attacker">The attacker.</param>
        /// <param name="defender">The character receiving the damage.</param>
        /// <param name="skulls">The skulls.</param>
        /// <param name="damageType">The kind of damage</param>
        /// <param name="allowDefenceRoll">Whether the defender rolls for shields</param>
        public static int ReceiveDamage(MapObject attacker, MapObject defender, int skulls, DamageType damageType, bool allowDefenceRoll)
        {
            int main2Result = skulls;

            int shieldsResult = 0;

            var game = defender.MapAreaRef.MapRef.GameRef;

            // wasMagicResisted takes precedence over the Miss and Blocked messages below.
            bool wasMagicResisted = false;

            //apply defense first
            if (allowDefenceRoll)
                shieldsResult = RollDefenceShields(defender, damageType);

            //test for magic roll if resitance is in effect
            if (damageType == DamageType.Magical)
            {
                // Magical damage is fully cancelled by a successful Mind roll or by a
                // BlockMagicCharges charge. A charge is spent even when the roll alone had already
                // resisted.
                if (shieldsResult > 0 || defender.BlockMagicCharges > 0)
                {
                    wasMagicResisted = true;
                    main2Result = 0;

                    if (defender.BlockMagicCharges > 0)
                        defender.BlockMagicCharges--;
                }
            }

            switch (damageType)
            {
                // Lethal damage equals the defender's current Health. Shields are still subtracted
                // below when a defence roll was allowed.
                case DamageType.Lethal:
                    main2Result = defender.Health;
                    break;
                default:
                    break;
            }

            // A negative skull count becomes 0 before shields are subtracted.
            if (main2Result < 0)
                main2Result = 0;

            // With 4 skulls against 1 shield, 3 damage is dealt. With 2 skulls against 3 shields
            // the result is -1 and is shown as Blocked. Equal values give 0, shown as Miss above
            // the attacker. The returned value can therefore be negative.
            if (allowDefenceRoll)
                main2Result -= shieldsResult;

            if (wasMagicResisted)
            {
                defender.MagicResistCheatTimer = 0;
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(String.Format("Resist!"), defender.Position);

                AppAudio.PlaySfx(SoundId.MagicResisted);
            }
            else if (main2Result == 0)
            {
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(String.Format("Miss!"), attacker.Position);
            }
            else if (main2Result <= 0)
            {
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(String.Format("Blocked!"), defender.Position);
            }
            else
            {
                defender.Health -= main2Result;
                // Health never goes below 0. At 0 the defender gets a SaveVsDeath roll before
                // dying.
                if (defender.Health <= 0)
                {
                    defender.Health = 0;
                    // The effective SaveVsDeath value sets the number of dice, with power 1.
                    int saveDeath = defender.MapAreaRef.MapRef.GameRef.RollDice(GetAttributeValueFromMapObject(AttributeId.SaveVsDeath, defender), 1, AppConstants.SaveVsDeathDiceSides);

                    // Any success keeps the defender alive at 0 Health and sets its
                    // DeathCheatTimer to 0. Otherwise KillCharacter runs with the attacker as
                    // killer.
                    if (saveDeath > 0)
                    {
                        defender.DeathCheatTimer = 0f;
                        App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(String.Format("Cheat Death!"), defender.Position);
                        AppAudio.PlaySfx(SoundId.CheatDeath);
                    }
                    else
                    {
                        KillCharacter(defender, attacker);
                    }
                }
                else
                {
                    if (defender.CharacterType == CharacterTypeId.Monster)
                        AppAudio.PlaySfx(SoundId.MonsterHurt);
                    else
                        if (defender.HurtSound != null)
                            AppAudio.PlaySfx(defender.HurtSound);
                }
            }

            return main2Result;
        }

        /// <summary>
        /// Kill mapObject, with supplied attributes. If the character has a script reference 
        /// component a OnKill event will be raise. The Items with id "gargoyeEyesPower" 
        /// which will create a new park up with id "gargoyleEyesPickup"
        /// </summary>
        /// <param name="character">The character.</param>
        /// <param name="killer">The killer.</param>
        public static void KillCharacter(MapObject character, MapObject killer)
        {
            // The weapon and shield presentators are hidden so only the body remains drawn.
            if (character.PrimaryShieldPresentator != null)
                character.PrimaryShieldPresentator.Visible = false;
            if (character.PrimaryWeaponAttackPresentator != null)
                character.PrimaryWeaponAttackPresentator.Visible = false;

            if (character.PrimaryWeaponPresentator != null)
                character.PrimaryWeaponPresentator.Visible = false;

            // Only monsters give score when killed.
            if (character.CharacterType == CharacterTypeId.Monster)
                AppData.Session.Score += 80;

            if (AppData.Checkpoint != null)
                AppData.Checkpoint.TutorialHasUsedAttack = true;

            // The draw order is changed before IsDead is set.
            App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation.SetDrawOrderAs(character.Presentator, true);
            character.IsDead = true;

            AppAudio.PlaySfx(character.DeathSound);

            // HelperRemoveItemsInventory is a shared buffer and is cleared before use. Items are
            // gathered first and removed after the loop, because removing from character.Items
            // inside the forward loop would skip entries.
            HelperRemoveItemsInventory.Clear();
            for (int i = 0; i < character.Items.Count; i++)
            {
                if (character.Items[i].Object.Id == "gargoyeEyesPower")
                {
                    HelperRemoveItemsInventory.Add(character.Items[i]);

                    // Each gargoyeEyesPower item drops one gargoyleEyesPickup on the character's
                    // anchor cell, and the map control is told about it.
                    MapObject newPickup = CreateMapObjectFromTemplate("gargoyleEyesPickup", character.MapAreaRef, character.Position);
                    App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(newPickup);
                }
            }

            for (int i = 0; i < HelperRemoveItemsInventory.Count; i++)
            {
                character.Items.Remove(HelperRemoveItemsInventory[i]);
            }

            // OnDeath runs with the killer as activator and the death cell as target location. The
            // character is already dead and unarmed by then.
            var script = character.GetComponent<ScriptComponent>();
            if (script != null)
            {
                script.ClearValues(killer, character.MapAreaRef);
                script.TargetLocations.Add(character.Position);
                script.RaiseEvent(AdvancedScriptEventId.OnDeath);
            }
        }

        #endregion


        /// <summary>
        /// Finds the map object from the selected template.
        /// </summary>
        /// <param name="templateId">The template id.</param>
        /// <param name="map">The map.</param>
        /// <param name="position">The position.</param>
        public static MapObject CreateMapObjectFromTemplate(string templateId, MapArea map, GridCell position)
        {
            // Two-level template: the named template's own Id value names a parent template.
            var template = AppData.Templates.FindTemplate("MapObject", templateId);
            var templateParent = AppData.Templates.FindTemplate("MapObject", template.GetValue("Id"));

            var item = new MapObject();

            // The parent's values are applied first and the named template's second, so the named
            // template overrides. XmlData keeps the parent.
            item.XmlData = templateParent;
            AppData.Templates.SetTemplateValuesOnObject(item, templateParent);
            AppData.Templates.SetTemplateValuesOnObject(item, template);

            item.MapAreaRef = map;
            item.Position = position;
            item.SetVisualPositionFromGridPosition();

            // In the editor, objects on the same layer in every covered cell are destroyed first,
            // so a placed object replaces what was there instead of stacking on it.
            if (AppData.State == AppState.Editor)
            {
                for (int i = 0; i < item.Size.Y; i++)
                {
                    for (int j = 0; j < item.Size.X; j++)
                    {
                        var list = AppHelpers.FindMapbojectsOnTile(map, position.X + j, position.Y + i);
                        for (int k = 0; k < list.Count; k++)
                        {
                            if (list[k].Layer == item.Layer)
                            {
                                AppFunctionsManager.DestroyMapObject(list[k], null);
                            }
                        }
                    }
                }
            }

            // New objects start at full health, taken from their Life stat.
            item.Health = item.Life;

            // With a null map the object is created but registered nowhere. Otherwise it joins the
            // area's list and the tile list of its anchor cell.
            if (map != null)
            {
                map.MapObjects.Add(item);
                map.Tiles[AppHelpers.GetSingleMapRelativeIndex(item)].Add(item);
            }

            return item;
        }


        /// <summary>
        /// Find a free slot for an item to be inserted
        /// </summary>
        /// <param name="slotType">The slot kind</param>
        /// <param name="isConsumable">Whether the item is consumable</param>
        /// <param name="character">The character</param>
        /// <param name="index">The free index, -1 if none</param>
        public static bool FindEmptySlot(EquipedSlot slotType, bool isConsumable, MapObject character, out int index)
        {
            // Indexes 0 to 5 of the given slot are tried, and the lowest one that no holder uses
            // is returned. When all six are taken, index becomes -1 and the result is false.
            int nTimesAvailableBeltSlot = 6;
            int minBeltItemIndex = 0;
            for (int k = minBeltItemIndex; k < nTimesAvailableBeltSlot; k++)
            {
                bool alreadyExists = false;
                for (int i = 0; i < character.Items.Count; i++)
                {
                    if (character.Items[i].Slot == slotType && character.Items[i].Index == k)
                    {
                        alreadyExists = true;
                        break;
                    }
                }

                if (alreadyExists == false)
                {
                    index = k;
                    return true;
                }
            }

            index = -1;
            return false;
        }


        /// <summary>
        /// Tell whether an item is available in both the character and
        /// nearby containers
        /// </summary>
        /// <param name="itemList">The items</param>
        /// <param name="slot">The slot</param>
        /// <param name="index">The index within the slot</param>
        public static bool HasItemAtSlot(List<ItemHolder> itemList, EquipedSlot slot, int index)
        {
            // Returns true for the first holder in the given slot at the given index.
            for (int i = 0; i < itemList.Count; i++)
            {
                if (itemList[i].Slot == slot && itemList[i].Index == index)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Deletes a map object from the maparea.
        /// </summary>
        /// <param name="mapObject">The map object.</param>
        /// <param name="map">The map.</param>
        public static void DestroyMapObject(MapObject mapObject, Map map)
        {
            // Every area is scanned for this exact instance, so nothing happens for an object that
            // is not registered in any area.
            for (int i = 0; i < map.Areas.Count; i++)
            {
                var area = map.Areas[i];
                for (int j = 0; j < area.MapObjects.Count; j++)
                {
                    if (area.MapObjects[j] == mapObject)
                    {
                        // The object is removed from each covered cell's tile list first, while
                        // MapAreaRef still points at its area.
                        if (mapObject.MapAreaRef.Tiles != null)
                        {
                            for (int k = 0; k < mapObject.Size.Y; k++)
                            {
                                for (int l = 0; l < mapObject.Size.X; l++)
                                {
                                    var list = TilesAt(mapObject.Position + new GridCell(l, k), mapObject.MapAreaRef);
                                    list.Remove(mapObject);
                                }
                            }
                        }
                        // Then it is removed from the area list, its area reference is cleared,
                        // and its presentation leaves the quad tree.
                        mapObject.MapAreaRef.MapObjects.Remove(mapObject);
                        mapObject.MapAreaRef = null;

                        App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation.Remove(mapObject.Presentator);
                    }
                }
            }
        }



        /// <summary>
        /// Create a multiplayer character to replace a hero turned incapacitated or dead
        /// </summary>
        /// <param name="playerIndexWhoSendThis">The index of the player</param>
        public static void ChangeCharacterForPlayerDynamically(byte playerIndexWhoSendThis)
        {
            // The replacement rotates through the heroes: Barbarian becomes Wizard, Wizard becomes
            // DwarfHero, DwarfHero becomes RangerSheila, and any other id becomes Barbarian.
            var oldCharacter = AppData.Session.HeroRefs[playerIndexWhoSendThis];
            var newCharacter = oldCharacter;

            if (oldCharacter.Id == "Barbarian")
                newCharacter = CreateMultiplayerCharacter("Wizard");
            else if (oldCharacter.Id == "Wizard")
                newCharacter = CreateMultiplayerCharacter("DwarfHero");
            else if (oldCharacter.Id == "DwarfHero")
                newCharacter = CreateMultiplayerCharacter("RangerSheila");
            else newCharacter = CreateMultiplayerCharacter("Barbarian");

            // The new character takes the old one's cell, team and area.
            AppData.Session.HeroRefs[playerIndexWhoSendThis].MapAreaRef.MapObjects.Add(newCharacter);

            newCharacter.Position =
                AppData.Session.HeroRefs[playerIndexWhoSendThis].Position;
            newCharacter.Team = AppData.Session.HeroRefs[playerIndexWhoSendThis].Team;
            newCharacter.MapAreaRef =
                AppData.Session.HeroRefs[playerIndexWhoSendThis].MapAreaRef;
            newCharacter.SetVisualPositionFromGridPosition();

            // If the old character held the turn or was the active object, the new one takes over
            // both roles.
            if (AppData.Session.HeroRefs[playerIndexWhoSendThis] == AppData.Session.HeroTurnRef ||
                AppData.Session.HeroRefs[playerIndexWhoSendThis] == AppData.Session.Data.ActiveMapObject)
            {
                AppData.Session.HeroTurnRef = newCharacter;
                AppData.Session.Data.ActiveMapObject = newCharacter;
            }

            // The old character is destroyed while HeroRefs still holds it, and only then is the
            // slot replaced.
            DestroyMapObject(AppData.Session.HeroRefs[playerIndexWhoSendThis], AppData.Session.HeroRefs[playerIndexWhoSendThis].MapAreaRef.MapRef);
            AppData.Session.HeroRefs[playerIndexWhoSendThis] = newCharacter;

            // The map control is told about the new character. Afterwards the leader becomes
            // player 0's hero, whoever led before.
            App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(newCharacter);

            //Fix leader
            AppData.Session.LeaderHeroRef = AppData.Session.HeroRefs[0];
        }

        /// <summary>
        /// Finds the map objects with the given name, and delete them from the game,
        /// this function doesn't handle objects in the editor mode.
        /// </summary>
        /// <param name="name">The map object name</param>
        /// <param name="map">The map where to find the object</param>
        public static void DestroyMapObject(string name, Map map)
        {
            // Objects whose Name matches are removed from tile lists and from their area. Unlike
            // the instance overload, the quad tree presentation is left as it is.
            for (int i = 0; i < map.Areas.Count; i++)
            {
                var area = map.Areas[i];
                for (int j = 0; j < area.MapObjects.Count; j++)
                {
                    if (area.MapObjects[j].Name == name)
                    {
                        MapObject template = area.MapObjects[j];

                        if (template.MapAreaRef.Tiles != null)
                        {
                            for (int k = 0; k < template.Size.Y; k++)
                            {
                                for (int l = 0; l < template.Size.X; l++)
                                {
                                    var list = TilesAt(template.Position + new GridCell(l, k), template.MapAreaRef);
                                    list.Remove(template);
                                }
                            }
                        }
                        template.MapAreaRef.MapObjects.Remove(template);
                        template.MapAreaRef = null;
                    }
                }
            }
        }

        /// <summary>
        /// Place a new power in the hero slot, if the power is stackeable
        /// then a new slot isn't taken, instead the stack belt counter
        /// is incremented
        /// </summary>
        /// <param name="id">The power id</param>
        /// <param name="character">The hero character</param>
        /// <returns>The holder of the power, null if it could not be placed</returns>
        public static ItemHolder CreateHolderPower(string id, MapObject character)
        {
            // A fresh game object is created for the id on every call, even when only a stack
            // count changes.
            var template = AppData.Templates.CreateGameObject(id);
            SpecialPowerComponent component = template.GetComponent<SpecialPowerComponent>();


            // Stacking: an existing belt holder with the same id and a SpecialPowerComponent gains
            // one Stack and is returned. At AppConstants.MaxStackPerPower the call returns null
            // and nothing changes.
            for (int i = 0; i < character.Items.Count; i++)
            {
                SpecialPowerComponent pw =
                    character.Items[i].Object.GetComponent<SpecialPowerComponent>();
                if (pw != null && character.Items[i].Object.Id == id &&
                    character.Items[i].Slot == EquipedSlot.Belt)
                {
                    if (character.Items[i].Stack >= AppConstants.MaxStackPerPower)
                    {
                        return null;
                    }
                    character.Items[i].Stack++;
                    return character.Items[i];
                }
            }

            // Ids whose template carries an ItemComponent go to the Equipment slot; everything
            // else goes to the belt.
            bool isItem = AppData.Templates.IsTemplateIdOfType(id, "ItemComponent");
            int index = 0;
            if (isItem)
            {
                if (FindEmptySlot(EquipedSlot.Equipment, component.IsFreeAction, character, out index))
                {
                    var holder = new ItemHolder(template, EquipedSlot.Equipment, index);

                    character.Items.Add(holder);
                    return holder;
                }
                // When no slot is free, the character says so and the method goes on to return
                // null.
                ScriptComponent.CharacterTalk(character, "I can't carry any more powers or items!");
            }
            else
            {

                if (FindEmptySlot(EquipedSlot.Belt, component.IsFreeAction, character, out index))
                {
                    var holder = new ItemHolder(template, EquipedSlot.Belt, index);

                    // A belt power's ScriptComponent is added to the character's Subscribers, so
                    // AlterPosition raises OnMove on it each time the character moves.
                    var parent = holder.Object.GetComponent<ScriptComponent>();

                    if (parent != null)
                    {
                        //subscribe spells
                        character.Subscribers.Add(parent);
                    }
                    character.Items.Add(holder);

                    return holder;
                }
                ScriptComponent.CharacterTalk(character, "I can't carry any more powers or items!");
            }


            if (template != null && template.Image != null)
                PresentatorHelpers.LoadTexture(template.Image);

            return null;
        }

        /// <summary>
        /// Creates a gameobject with a pickup itemm
        /// </summary>
        /// <param name="mapArea">The maparea.</param>
        /// <param name="position">The position.</param>
        /// <param name="icon">The icon assigned to this object</param>
        public static MapObject CreatePickup(MapArea mapArea, GridCell position, string icon)
        {
            // Builds a bare pickup on the Special layer with the given image and registers it in
            // the area list and in the anchor cell's tile list. mapArea must not be null.
            var mapObject = new MapObject();
            mapObject.Image = icon;
            mapObject.Type = MapObjectType.Pickup;
            mapObject.Layer = MapLayerId.Special;

            mapObject.MapAreaRef = mapArea;
            mapObject.Position = position;
            mapObject.SetVisualPositionFromGridPosition();

            mapObject.MapAreaRef.MapObjects.Add(mapObject);
            mapObject.MapAreaRef.Tiles[AppHelpers.GetSingleMapRelativeIndex(mapObject)].Add(mapObject);
            return mapObject;
        }


        /// <summary>
        /// Verifies whether the cell is a null tile.
        /// </summary>
        /// <param name="mapArea">The Map Area.</param>
        /// <param name="cell">The cell.</param>
        public static bool IsTileVoid(MapArea mapArea, GridCell cell)
        {
            int index = AppHelpers.GetSingleMapRelativeIndex(cell, mapArea);
            if (index < 0 || index >= mapArea.MapObjects.Count)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Verifies whether the cell contains a friendly character.
        /// </summary>
        /// <param name="mapArea">The Map Area.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="mapObject">The mapobject</param>
        public static bool IsFriendlyCharacterOnTile(MapArea mapArea, GridCell cell, MapObject mapObject)
        {
            // The index is used directly, so the cell must lie inside the area. A null tile list
            // counts as friendly.
            int index = AppHelpers.GetSingleMapRelativeIndex(cell, mapArea);
            var list = mapArea.Tiles[index];
            if (list == null)
            {
                return true;
            }

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type == MapObjectType.Character && AreFriends(list[i], mapObject) == true)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Verifies whether the Tile has been discovered
        /// </summary>
        /// <param name="mapArea">The Map Area.</param>
        /// <param name="cell">The cell.</param>
        public static bool IsTileExplored(MapArea mapArea, GridCell cell)
        {
            // Cells outside the area count as explored, so targets off the area are not filtered
            // out by this test.
            int index = AppHelpers.GetSingleMapRelativeIndex(cell, mapArea);
            if (index < 0)
            {
                return true;
            }

            if (index >= mapArea.Tiles.Length)
            {
                return true;
            }

            return mapArea.TilesDiscovered[index];
        }


        /// <summary>
        /// Verifies whether the Tile has mapobjects that blocks the character path.
        /// </summary>
        /// <param name="mapArea">The Map Area.</param>
        /// <param name="cell">The cell.</param>
        public static bool IsTilePathBlocked(MapArea mapArea, GridCell cell)
        {
            // Nothing is exempt: characters and friendly units both block.
            return IsTilePathBlocked(mapArea, cell, false, false, null);
        }

        /// <summary>
        /// Verifies whether the Tile has mapobjects that blocks the character path.
        /// </summary>
        /// <param name="mapArea">The Map Area.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="ignoreDynamics">Whether to ignore characters</param>
        public static bool IsTilePathBlocked(MapArea mapArea, GridCell cell, bool ignoreDynamics)
        {
            // Only the characters exemption can be chosen here.
            return IsTilePathBlocked(mapArea, cell, ignoreDynamics, false, null);
        }


        /// <summary>
        /// Verifies whether the Tile has mapobjects that blocks the character path.
        /// </summary>
        /// <param name="mapArea">The Map Area.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="ignoreDynamics">Whether to ignore characters</param>
        /// <param name="ignoreFriendlyUnits">Whether to ignore the subscribed friendly hero</param>
        /// <param name="friendlyHero">The hero position to ignore</param>
        public static bool IsTilePathBlocked(MapArea mapArea, GridCell cell, bool ignoreDynamics, bool ignoreFriendlyUnits, MapObject friendlyHero)
        {
            // A cell outside the area, a missing list or an empty cell counts as blocked, so void
            // cells are never walkable.
            int index = AppHelpers.GetSingleMapRelativeIndex(cell, mapArea);
            if (index < 0)
            {
                return true;
            }
            if (index >= mapArea.Tiles.Length)
            {
                return true;
            }

            var list = mapArea.Tiles[index];
            if (list == null)
            {
                return true;
            }
            if (list.Count == 0)
            {
                return true;
            }

            for (int i = 0; i < list.Count; i++)
            {
                // With ignoreDynamics, characters never block.
                if (ignoreDynamics && list[i].Type == MapObjectType.Character)
                    continue;

                // With ignoreFriendlyUnits, characters friendly to friendlyHero do not block. This
                // needs friendlyHero to be set.
                if (ignoreFriendlyUnits && friendlyHero != null && list[i].Type == MapObjectType.Character && AreFriends(friendlyHero, list[i]))
                    continue;

                if (IsPathBlocker(list[i]))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Return wether the given tile has a path blocker for a map object with its on square with occupations
        /// </summary>
        /// <param name="mapArea">The Map Area.</param>
        /// <param name="cell">The cell.</param>
        /// <param name="unit">The unit to place</param>
        public static bool IsTilePathBlockedForUnit(MapArea mapArea, GridCell cell, MapObject unit)
        {
            //Test all the area with the given size
            for (int i = 0; i < unit.Size.Y; i++)
            {
                // Every cell the unit would cover with its anchor at cell is tested, so a 2x2 unit
                // needs a 2x2 free area. The indexes are used directly, so the whole footprint
                // must lie inside the area.
                for (int j = 0; j < unit.Size.X; j++)
                {
                    int index = AppHelpers.GetSingleMapRelativeIndex(cell + new GridCell(j, i), mapArea);
                    var list = mapArea.Tiles[index];
                    if (list == null)
                    {
                        return true;
                    }
                    if (list.Count == 0)
                    {
                        return true;
                    }

                    for (int k = 0; k < list.Count; k++)
                    {
                        // The unit itself is ignored, so it may overlap the cells it already
                        // occupies.
                        if (list[k] == unit)
                            continue;

                        if (IsPathBlocker(list[k]))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }



        /// <summary>
        /// Verifies whether the Tile has falling floor map objects.
        /// </summary>
        /// <param name="map">The game.</param>
        /// <param name="cell">The cell.</param>
        public static bool IsTileGap(MapArea map, GridCell cell)
        {
            // Any falling-floor object makes the cell a gap, hidden or not.
            int index = AppHelpers.GetSingleMapRelativeIndex(cell, map);
            var list = map.Tiles[index];
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type == MapObjectType.FallingFloor)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Verifies whether the Tile has regular floor map objects.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="map">The map area.</param>
        public static bool HasWalkableFloor(GridCell position, MapArea map)
        {
            // A walkable cell needs a floor or trap object and neither a wall nor a closed door.
            // Characters and other blockers are not considered here, and neither is hidden state.
            bool hasFloor = false;
            bool hasObstacle = false;

            var list = TilesAt(position, map);
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var mapObject = list[i];

                    if (mapObject.Type == MapObjectType.Floor || mapObject.Type == MapObjectType.Trap)
                    {
                        hasFloor = true;
                    }
                    if (mapObject.Type == MapObjectType.Door && mapObject.IsOpen == false)
                    {
                        hasObstacle = true;
                    }
                    if (mapObject.Type == MapObjectType.Wall)
                    {
                        hasObstacle = true;
                    }
                }
            }

            if (hasFloor && !hasObstacle)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Verifies whether the Tile has distance blocker (wall or doors) map objects.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <param name="map">The map area.</param>
        public static bool IsTileWallOrClosedDoorBlocker(GridCell position, MapArea map)
        {
            // Only walls and closed doors count. Open doors, characters and other blockers do not.
            var list = TilesAt(position, map);
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var mapObject = list[i];

                    if (mapObject.Type == MapObjectType.Door && mapObject.IsOpen == false)
                    {
                        return true;
                    }
                    if (mapObject.Type == MapObjectType.Wall)
                    {
                        return true;
                    }
                }
            }

            return false;
        }



        /// <summary>
        /// Returns whether the object given is a path blocker
        /// </summary>
        /// <param name="mapObject">The map object to check for blocking</param>
        public static bool IsPathBlocker(MapObject mapObject)
        {
            // Any single exemption makes the object passable: hidden, an open door, a broken
            // breakable treasure or a dead character. Otherwise the object's own IsPathBlocker
            // flag decides.
            if (mapObject.IsHidden)
            {
                return false;
            }
            if (mapObject.Type == MapObjectType.Door &&
                mapObject.IsOpen == true)
            {
                return false;
            }

            if (mapObject.TrapType == TrapTypeId.FallingRocks &&
                mapObject.IsHidden == true)
            {
                return false;
            }

            if (mapObject.Type == MapObjectType.BreakableTreasure &&
                mapObject.IsBroken == true)
            {
                return false;
            }

            if (mapObject.Type == MapObjectType.Character &&
                mapObject.IsDead == true)
            {
                return false;
            }

            if (!mapObject.IsPathBlocker)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Central lookup for an absolute cell. It converts the cell to the flat index and returns
        /// the area's live per-cell list, or null outside the area. Callers that add to or remove
        /// from this list change the area's tile index directly.
        /// </summary>
        public static List<MapObject> TilesAt(GridCell position, MapArea map)
        {
            int index = AppHelpers.GetSingleMapRelativeIndex(position, map);
            if (index < 0)
            {
                return null;
            }
            if (index >= map.Tiles.Length)
            {
                return null;
            }
            return map.Tiles[index];
        }

        /// <summary>
        /// Returns whether the object given is a sight blocker
        /// </summary>
        /// <param name="mapObject">The map object to check for blocking</param>
        public static bool IsSightBlocker(MapObject mapObject)
        {
            // Hidden objects and open doors never block sight; otherwise the object's
            // IsSightBlocker flag decides.
            if (mapObject.IsHidden)
            {
                return false;
            }
            if (mapObject.Type == MapObjectType.Door &&
                mapObject.IsOpen == true)
            {
                return false;
            }
            if (!mapObject.IsSightBlocker)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Return a valid object from supplied spell parameters
        /// </summary>
        /// <param name="id">The Target type id</param>
        /// <param name="targets">The parameters base</param>
        /// <param name="targetGroup">The target group</param>
        public static MapObject ResolveTargetFromSkill(TargetId id, AdvancedScriptParams targets, int targetGroup)
        {
            // LastAttacker and Self come straight from the parameters.
            if (id == TargetId.LastAttacker)
            {
                return targets.LastAttacker;
            }
            else if (id == TargetId.Self)
            {
                return targets.Activator;
            }
            else if (id == TargetId.Enemy)
            {
                // Enemy and Friendly look for a character with the right relation to the activator
                // standing exactly on PointofInterest0. The first one in area order wins.
                for (int i = 0; i < targets.MapArea.MapObjects.Count; i++)
                {
                    MapObject mapObject = targets.MapArea.MapObjects[i];
                    if (mapObject.Type == MapObjectType.Character && AreEnemies(mapObject, targets.Activator)
                        && targets.PointofInterest0 == mapObject.Position)
                    {
                        return mapObject;
                    }
                }
            }
            else if (id == TargetId.MultipleNeighborEnemies)
            {
            }
            else if (id == TargetId.Friendly)
            {
                for (int i = 0; i < targets.MapArea.MapObjects.Count; i++)
                {
                    MapObject mapObject = targets.MapArea.MapObjects[i];
                    if (mapObject.Type == MapObjectType.Character
                        && AreFriends(mapObject, targets.Activator)
                        && mapObject.Position == targets.PointofInterest0)
                    {
                        return mapObject;
                    }
                }
            }
            else if (id == TargetId.Trap)
            {
                // Trap returns the first trap in the whole area that has not been disarmed,
                // wherever it stands. MultipleNeighborEnemies and any other id give null.
                for (int i = 0; i < targets.MapArea.MapObjects.Count; i++)
                {
                    MapObject mapObject = targets.MapArea.MapObjects[i];
                    if (mapObject.Type == MapObjectType.Trap && mapObject.IsDisarmed == false)
                    {
                        return mapObject;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reduce by 1 the current movement points
        /// </summary>
        /// <param name="unit">The IMovesRemaining</param>
        /// <param name="mover">The moved member</param>
        public static void ReduceMovementPoint(IMovesRemaining unit, MapObject mover)
        {
            // Only the counter behind the IMovesRemaining interface is lowered. Nothing stops it
            // from going below 0.
            unit.MovesRemainingProperty--;
        }


        /// <summary>
        /// Alters the position of the unit to given position, in case there is a gate
        /// in the position given, poit of reference will be updated.
        /// Also updates updates the way tile measure the depth of the map objects located at.
        /// Also all triggers are checked.
        /// </summary>
        /// <param name="unit">The MapObject alter the position</param>
        /// <param name="position">The position</param>
        /// <returns>Returns false if some trap has been triggered.</returns>
        public static bool AlterPosition(MapObject unit, GridCell position)
        {
            // A null area keeps the unit in its current area.
            return AlterPosition(unit, position, null);
        }


        /// <summary>
        /// Alters the position of the unit to given position, in case there is a gate
        /// in the position given, poit of reference will be updated.
        /// Also updates updates the way tile measure the depth of the map objects located at.
        /// Also all triggers are checked.
        /// </summary>
        /// <param name="unit">The MapObject alter the position</param>
        /// <param name="position">The position</param>
        /// <param name="newMap">The new map area, null to stay in the current one</param>
        /// <returns>Returns false if some trap has been triggered.</returns>
        public static bool AlterPosition(MapObject unit, GridCell position, MapArea newMap)
        {
            // success turns false when any trap is triggered during the move.
            bool success = true;

            //Ensure erase of old tiles
            if (unit.MapAreaRef != null)
            {
                // The unit is removed from every cell it covered before Position changes, because
                // those cells are found from the old Position.
                for (int i = 0; i < unit.Size.Y; i++)
                {
                    for (int j = 0; j < unit.Size.X; j++)
                    {
                        var list = TilesAt(unit.Position + new GridCell(j, i), unit.MapAreaRef);
                        list.Remove(unit);
                    }
                }
            }

            // When the area changes, the unit leaves the old area's list before MapAreaRef is
            // replaced and joins the new one after the new Position is set.
            if (newMap != null)
            {
                if (unit.MapAreaRef != null)
                {
                    unit.MapAreaRef.MapObjects.Remove(unit);
                }

                unit.MapAreaRef = newMap;
            }

            // LastPosition keeps the cell the unit came from.
            unit.LastPosition = unit.Position;
            unit.Position = position;

            if (newMap != null)
            {
                unit.MapAreaRef.MapObjects.Add(unit);
            }

            //Tiles the character needs to position itself on
            for (int i = 0; i < unit.Size.Y; i++)
            {
                // The unit is added to each newly covered cell. OnTileEnter is then raised on
                // every object in that cell that has a script, the unit included, with the unit as
                // activator and its anchor cell as target.
                for (int j = 0; j < unit.Size.X; j++)
                {
                    var list = TilesAt(unit.Position + new GridCell(j, i), unit.MapAreaRef);
                    list.Add(unit);

                    // Scripts run while the unit is already registered on the cell, so they can
                    // find it there.
                    for (int k = 0; k < list.Count; k++)
                    {
                        //enter tile event
                        var sc = list[k].GetComponent<ScriptComponent>();
                        if (sc != null)
                        {
                            sc.ClearValues(unit, unit.MapAreaRef);
                            sc.TargetLocations.Add(unit.Position);
                            sc.RaiseEvent(AdvancedScriptEventId.OnTileEnter);
                        }
                    }

                    //Trigger objects
                    for (int k = 0; k < list.Count; k++)
                    {
                        // An undisarmed, non-trigger trap whose team lists the unit's team as an
                        // enemy is revealed and raises OnTrigger, and the method will return
                        // false. Traps are checked in every covered cell, so a 2x2 unit can set
                        // off several in one move.
                        if (list[k].IsTrigger == false &&
                            list[k].Type == MapObjectType.Trap &&
                            list[k].IsDisarmed == false &&
                            AreEnemies(list[k], unit))
                        {
                            list[k].IsHidden = false;
                            success = false;
                            var sc = list[k].GetComponent<ScriptComponent>();
                            if (sc != null)
                            {
                                sc.ClearValues(unit, list[k].MapAreaRef);
                                sc.TargetLocations.Add(list[k].Position);
                                sc.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                            }
                        }
                    }
                }
            }

            //Subscribers
            for (int i = 0; i < unit.Subscribers.Count; i++)
            {
                // Subscribed scripts, such as the belt powers added by CreateHolderPower, get
                // OnMove with the new anchor cell.
                var sc = unit.Subscribers[i];
                if (sc != null)
                {
                    sc.ClearValues(unit, unit.MapAreaRef);
                    sc.TargetLocations.Add(unit.Position);
                    sc.RaiseEvent(AdvancedScriptEventId.OnMove);
                }
            }

            // Moving ends any attack-blocking stance and hides the shield presentator.
            unit.IsBlockingAttacksThisTurn = false;
            if (unit.PrimaryShieldPresentator != null)
                unit.PrimaryShieldPresentator.Visible = false;

            // Units that detect traps run ScriptComponent.DetectTraps after every move, with
            // traverseFindCounter set back to 0 first.
            if (unit.CanDetectTraps)
            {
                traverseFindCounter = 0;
                ScriptComponent.DetectTraps(unit);
            }

            return success;
        }

        /// <summary>
        /// Check if the given map object triggers any traps on its position
        /// </summary>
        /// <param name="mapObject">The map object to check</param>
        /// <returns>Whether any trap was triggered</returns>
        public static bool TriggerTrapsOnMapObjectPosition(MapObject mapObject)
        {
            // The same trap test as in AlterPosition, but without moving anything or raising
            // OnTileEnter.
            bool resolve = false;

            //Tiles the character needs to position itself on
            for (int i = 0; i < mapObject.Size.Y; i++)
            {
                for (int j = 0; j < mapObject.Size.X; j++)
                {
                    var list = TilesAt(mapObject.Position + new GridCell(j, i), mapObject.MapAreaRef);

                    // TilesAt must return a list for every covered cell, so the object must lie
                    // inside its area.
                    for (int k = 0; k < list.Count; k++)
                    {
                        //Trigger objects
                        if (list[k].IsTrigger == false &&
                            list[k].Type == MapObjectType.Trap &&
                            list[k].IsDisarmed == false &&
                            AreEnemies(list[k], mapObject))
                        {
                            list[k].IsHidden = false;
                            resolve = true;
                            var sc = list[k].GetComponent<ScriptComponent>();
                            if (sc != null)
                            {
                                sc.ClearValues(mapObject, list[k].MapAreaRef);
                                sc.TargetLocations.Add(list[k].Position);
                                sc.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                            }
                        }
                    }
                }
            }

            // Returns true when any trap fired, which is the opposite sense of AlterPosition's
            // result.
            return resolve;
        }


        /// <summary>
        /// Find the shortest path between two tiles
        /// using A* Algorithm
        /// </summary>
        /// <param name="mapArea">The map area</param>
        /// <param name="travellingUnit">The unit that travels</param>
        /// <param name="start">The start cell</param>
        /// <param name="end">The end cell</param>
        /// <param name="allowDiagonals">Whether diagonal steps are allowed</param>
        /// <param name="maxMovements">The maximum path length</param>
        /// <param name="ignoreDynamicObjects">Whether characters and treasures are ignored</param>
        /// <param name="finalPath">The path found</param>
        /// <param name="capToTravelUnitMoves">Whether the path is capped to the maximum movements</param>
        public static FunctionResultId FindAStarPathBetweenTiles(MapArea mapArea, MapObject travellingUnit, GridCell start, GridCell end,
            bool allowDiagonals, int maxMovements, bool ignoreDynamicObjects, out List<PathFinderNode> finalPath, bool capToTravelUnitMoves)
        {
            // ignoreFriendlyUnits defaults to true and ignoreAllCollisionsExceptWalls to false.
            return FindAStarPathBetweenTiles(mapArea, travellingUnit, start, end,
                allowDiagonals, maxMovements, ignoreDynamicObjects, true, out finalPath, capToTravelUnitMoves, false);
        }

        /// <summary>
        /// Find the shortest path between two tiles
        /// using A* Algorithm
        /// </summary>
        /// <param name="mapArea">The map area</param>
        /// <param name="travellingUnit">The unit that travels</param>
        /// <param name="start">The start cell</param>
        /// <param name="end">The end cell</param>
        /// <param name="allowDiagonals">Whether diagonal steps are allowed</param>
        /// <param name="maxMovements">The maximum path length</param>
        /// <param name="ignoreDynamicObjects">Whether characters and treasures are ignored</param>
        /// <param name="ignoreFriendlyUnits">Whether friendly characters are ignored</param>
        /// <param name="finalPath">The path found</param>
        /// <param name="capToTravelUnitMoves">Whether the path is capped to the maximum movements</param>
        public static FunctionResultId FindAStarPathBetweenTiles(MapArea mapArea, MapObject travellingUnit, GridCell start, GridCell end,
            bool allowDiagonals, int maxMovements, bool ignoreDynamicObjects, bool ignoreFriendlyUnits, out List<PathFinderNode> finalPath, bool capToTravelUnitMoves)
        {
            // Walls-only mode stays off.
            return FindAStarPathBetweenTiles(mapArea, travellingUnit, start, end,
              allowDiagonals, maxMovements, ignoreDynamicObjects, ignoreFriendlyUnits, out finalPath, capToTravelUnitMoves, false);
        }

        /// <summary>
        /// A* over the area's flat grid. It works in area-relative coordinates, reuses grids owned
        /// by the MapArea, and returns a path that runs from end back to start.
        /// </summary>
        public static FunctionResultId FindAStarPathBetweenTiles(MapArea mapArea, MapObject travellingUnit, GridCell start, GridCell end,
        bool allowDiagonals, int maxMovements, bool ignoreDynamicObjects, bool ignoreFriendlyUnits, out List<PathFinderNode> finalPath,
            bool capToTravelUnitMoves, bool ignoreAllCollisionsExceptWalls)
        {
            finalPath = null;

            // start is clamped into the area rectangle, so a start just outside moves to the
            // nearest edge cell. end is not clamped.
            if (start.X < mapArea.X)
            {
                start.X = mapArea.X;
            }
            if (start.Y < mapArea.Y)
            {
                start.Y = mapArea.Y;
            }

            if (start.X >= mapArea.X + mapArea.Width)
            {
                start.X = mapArea.X + mapArea.Width - 1;
            }
            if (start.Y >= mapArea.Y + mapArea.Height)
            {
                start.Y = mapArea.Y + mapArea.Height - 1;
            }

            AppHelpers.GetRelativePosition(travellingUnit.Position, travellingUnit.MapAreaRef);

            // Both ends become area-relative so they can index CalcGrid and the block grids.
            start = AppHelpers.GetRelativePosition(start, mapArea);
            end = AppHelpers.GetRelativePosition(end, mapArea);

            int startX = start.Y * mapArea.Width + start.X;
            // targetNode is the flat index of end and is compared with each node taken from the
            // queue.
            int targetNode = end.Y * mapArea.Width + end.X;

            //Cache maps for movement calculation
            bool[] tileBlocks = mapArea.tilePathIsBlocked;
            // The blocked and trapped grids belong to the area and are cleared and rebuilt on
            // every call.
            bool[] tilePathIsTraped = mapArea.tilePathIsTraped;
            Array.Clear(tileBlocks, 0, tileBlocks.Length);
            Array.Clear(tilePathIsTraped, 0, tilePathIsTraped.Length);
            // Cells with no objects at all are blocked, matching IsTilePathBlocked.
            for (int i = 0; i < mapArea.Tiles.Length; i++)
            {
                //Fixes the road block at areas when a map object don't name
                if (mapArea.Tiles[i].Count == 0)
                    tileBlocks[i] = true;
            }

            //now travellingUnit mapobject on the spot it will block the path down
            for (int i = 0; i < mapArea.MapObjects.Count; i++)
            {
                // The traveller never blocks its own path.
                MapObject mo = mapArea.MapObjects[i];

                if (mo == travellingUnit)
                    continue;

                for (int a = 0; a < mo.Size.Y; a++)
                {
                    for (int b = 0; b < mo.Size.X; b++)
                    {
                        // Exemptions are applied in this order: walls-only mode skips every object
                        // that is not a wall, ignoreDynamicObjects skips characters and breakable
                        // treasures, and ignoreFriendlyUnits skips characters friendly to the
                        // traveller.
                        if (ignoreAllCollisionsExceptWalls == true && mo.Type != MapObjectType.Wall)
                            continue;

                        if (ignoreDynamicObjects && (mo.Type == MapObjectType.Character || mo.Type == MapObjectType.BreakableTreasure))
                            continue;

                        if (ignoreFriendlyUnits &&
                            mo.Type == MapObjectType.Character &&
                            AreFriends(travellingUnit, mo))
                            continue;


                        // A blocking object marks every cell it covers as blocked.
                        if (IsPathBlocker(mo))
                        {
                            tileBlocks[AppHelpers.GetSingleMapRelativeIndex(mo.Position + new GridCell(b, a), mapArea)] = true;
                        }
                        else if (mo.Type != MapObjectType.Wall &&
                            mo.Type == MapObjectType.Trap &&
                            mo.IsDisarmed == false && mo.IsHidden == false)
                        {
                            // A visible, undisarmed trap that does not block is marked as trapped
                            // instead.
                            tilePathIsTraped[AppHelpers.GetSingleMapRelativeIndex(mo.Position + new GridCell(b, a), mapArea)] = true;

                        }
                    }
                }
            }


            // The open queue and closed list also belong to the area and are emptied before use.
            PriorityQueueB<int> pathOpenList = mapArea.staticPathPriorityQue;
            List<PathFinderNode> pathClosedList = mapArea.staticPathClosedList;
            pathOpenList.Clear();
            pathClosedList.Clear();

            bool found = false;
            int depth = 0;
            // Configuration for the search; heuristicEstimate and heavyDiagonals are overridden
            // again below.
            HeuristicFormula heuristicFormula = HeuristicFormula.Manhattan;
            bool diagsAllowed = allowDiagonals;
            int heuristicEstimate = 2;
            bool useCustomRule = false;    // prefer walking along the same direction
            bool allowReopenNodes = true;  // re-open a node from CLOSED list
            bool tieBreaker = false;       // penalize leaving the straight line to the target
            bool heavyDiagonals = false;   // diagonal steps cost double
            // The search gives up after expanding more than 250 nodes and returns
            // PathfinderSearchLimitReached.
            int nodeLimit = 250;


            PathFinderNodeFast[] mCalcGrid = mapArea.CalcGrid;
            // CalcGrid is cleared, so every node's Status starts at 0.
            Array.Clear(mapArea.CalcGrid, 0, mapArea.CalcGrid.Length);

            // OPEN 1 and CLOSED 2 are each raised by 2 below, giving 3 and 4. Cleared nodes with
            // Status 0 therefore count as neither open nor closed.
            byte OPEN = 1;  // open node/in open list not in pathOpenList
            byte CLOSED = 2;// cloesd node/in closed list
            int newG = 0;
            int newH = 0;
            ushort mWorldWidth = 0, mWorldHeight = 0;
            ushort X, Y;
            int newLocation;
            byte openedSet = OPEN;         // indicate this node is opening or opened
            byte closedSet = CLOSED;       // indicate this node is closing or closed
            // The first four offsets are orthogonal and the last four diagonal, so an index above
            // 3 marks a diagonal step.
            sbyte[,] direction = new sbyte[,] { { 0, -1 }, { 1, 0 }, { 0, 1 }, { -1, 0 }, { 1, -1 }, { 1, 1 }, { -1, 1 }, { -1, -1 } };

            int startLocation = 0;
            int endLocation = 0;

            //set The World Properties
            mWorldWidth = (ushort)mapArea.Width;
            mWorldHeight = (ushort)mapArea.Height;


            // heuristicEstimate is forced to 0 and heavyDiagonals to true. Every heuristic below
            // is multiplied by 0, so F equals G and the search expands nodes by cost alone, like
            // Dijkstra's algorithm. Diagonal steps cost 2.
            heuristicEstimate = 0;       // f = gone + heuristicEstimate * H'
            heavyDiagonals = true;

            pathOpenList.Clear();

            found = false;
            // A* attributions
            depth = 0;

            // Mark the open and closed nodes with different numbers
            openedSet += 2;
            closedSet += 2;

            pathOpenList.Clear();
            pathClosedList.Clear();

            //calculate the start and end positions into relative coordinates to the grids

            startLocation = (int)(start.Y * mWorldWidth + start.X);
            endLocation = (int)(end.Y * mWorldWidth + end.X);

            // The start node is its own parent. The walk back along parents stops at the node
            // whose parent is itself.
            mCalcGrid[startLocation].G = 0; // Gone so far is 0 since this is the beginning
            mCalcGrid[startLocation].F = heuristicEstimate; // HeuristicEstimate to goal;
            mCalcGrid[startLocation].PX = (ushort)start.X;
            mCalcGrid[startLocation].PY = (ushort)start.Y;
            mCalcGrid[startLocation].Status = openedSet;// Status = Open;

            // finalNodes is the area's shared temporary list and is used only by the capped check.
            var finalNodes = mapArea.TempList;
            finalNodes.Clear();

            //Push the first open location in the Queue
            pathOpenList.Push(startLocation);
            // The loop ends when the queue is empty or the target was reached.
            while (pathOpenList.Count > 0 && !found)
            {


                //Get the Items with the smallest F score in the Queue
                int nodeLocation = pathOpenList.Pop();

                // A node can be pushed several times when a cheaper G is found. A popped entry
                // that is already closed is a stale copy and is skipped.
                if (mCalcGrid[nodeLocation].Status == closedSet)
                    continue;
                // Grid coordinates are recovered from the flat index.
                X = (ushort)(nodeLocation % mWorldWidth);
                Y = (ushort)(nodeLocation / mWorldWidth);

                // With the cap on, the chain from end back through parent links is rebuilt after
                // each pop.
                if (capToTravelUnitMoves)
                {
                    finalNodes.Clear();

                    int xx = end.X;
                    int yy = end.Y;
                    var closedSetItem = mCalcGrid[end.Y * mWorldWidth + end.X];
                    PathFinderNode currentNode;

                    currentNode.F = closedSetItem.F;
                    currentNode.G = closedSetItem.G;
                    currentNode.H = 0;
                    currentNode.PX = closedSetItem.PX;
                    currentNode.PY = closedSetItem.PY;
                    currentNode.X = end.X;
                    currentNode.Y = end.Y;

                    while (currentNode.X != currentNode.PX || currentNode.Y != currentNode.PY)
                    {
                        finalNodes.Add(currentNode);
                        xx = currentNode.PX;
                        yy = currentNode.PY;
                        closedSetItem = mCalcGrid[yy * mWorldWidth + xx];
                        currentNode.F = closedSetItem.F;
                        currentNode.G = closedSetItem.G;
                        currentNode.H = 0;
                        currentNode.PX = closedSetItem.PX;
                        currentNode.PY = closedSetItem.PY;
                        currentNode.X = xx;
                        currentNode.Y = yy;
                    }
                    finalNodes.Add(currentNode);

                    // A chain of maxMovements + 1 nodes is maxMovements steps, since it includes
                    // the start cell. maxMovements 3 allows 4 nodes.
                    if (finalNodes.Count > maxMovements + 1)
                    {
                        return FunctionResultId.PathBetweenPointsIsNotWalkable;
                    }
                }


                // The target is closed and the loop ends.
                if (nodeLocation == targetNode)
                {
                    mCalcGrid[nodeLocation].Status = closedSet;
                    found = true;
                    break;
                }
                // depth counts expanded nodes.
                if (depth > nodeLimit)
                {
                    return FunctionResultId.PathfinderSearchLimitReached;
                }
                int xdX = 0;
                if (useCustomRule)
                {
                    xdX = X - mCalcGrid[nodeLocation].PX;
                }
                // Four neighbours without diagonals, eight with.
                for (int i = 0; i < (diagsAllowed ? 8 : 4); i++)
                {
                    // Casting to ushort turns a step left of column 0 into 65535, which then fails
                    // the width test. That width and height test is what rejects steps off the
                    // grid.
                    ushort newX = (ushort)(X + direction[i, 0]);
                    ushort newY = (ushort)(Y + direction[i, 1]);

                    newLocation = newY * mWorldWidth + newX;
                    if (newX < 0 || newX >= mWorldWidth || newY < 0 || newY >= mWorldHeight)
                    {
                        continue;
                    }

                    // allowReopenNodes is true, so closed nodes may still be improved.
                    if (mCalcGrid[newLocation].Status == closedSet && !allowReopenNodes)
                    {
                        continue;
                    }

                    // Target position is not walkable, ignore this
                    if (startLocation != newLocation && endLocation != newLocation)
                    {
                        // The start and end cells are never tested for blocking. A path may end on
                        // an occupied cell, such as a defender's, or begin under the traveller.
                        bool skip = false;

                        // Every cell the traveller would cover with its anchor at the neighbour is
                        // tested, so large units need their whole footprint free. Indexes past the
                        // grid are skipped by the range check.
                        for (int a = 0; a < travellingUnit.Size.Y; a++)
                        {
                            for (int b = 0; b < travellingUnit.Size.X; b++)
                            {
                                int xT = (newX + b);
                                int yT = (newY + a);

                                int indexT = yT * mWorldWidth + xT;
                                if (indexT >= 0 && indexT < tileBlocks.Length)
                                {
                                    // Non-monsters avoid visible traps, while monsters walk over
                                    // them.
                                    if (tileBlocks[indexT] == true)
                                    {
                                        skip = true;
                                        break;
                                    }
                                    else
                                    {
                                        //monsters are not stopped by traps
                                        if (tilePathIsTraped[indexT] == true &&
                                            travellingUnit.CharacterType != CharacterTypeId.Monster)
                                        {
                                            skip = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }


                        if (skip == true)
                            continue;
                    }

                    // Straight steps cost 1 and diagonal steps 2. Reaching (1,1) diagonally costs
                    // 2, the same as two straight steps.
                    if (heavyDiagonals && i > 3)
                    {
                        newG = (int)(mCalcGrid[nodeLocation].G + 2);
                    }
                    else
                    {
                        newG = (int)(mCalcGrid[nodeLocation].G + 1);
                    }

                    // Prefere walk along the same direction
                    if (useCustomRule)
                    {
                        if ((newX - X != 0) && (xdX == 0))
                        {
                            newG += Math.Abs(newX - end.X) + Math.Abs(newY - end.Y);
                        }
                        if ((newY - Y != 0) && (xdX != 0))
                        {
                            newG += Math.Abs(newX - end.X) + Math.Abs(newY - end.Y);
                        }
                    }

                    // A neighbour already open or closed with a G no higher than the new one is
                    // left alone.
                    if (((mCalcGrid[newLocation].Status == openedSet) || (mCalcGrid[newLocation].Status == closedSet))
                        && (mCalcGrid[newLocation].G <= newG))
                    {
                        continue;
                    }
                    // Otherwise its parent and G are replaced, and it is pushed again further
                    // down.
                    mCalcGrid[newLocation].PX = X;
                    mCalcGrid[newLocation].PY = Y;
                    mCalcGrid[newLocation].G = newG;

                    switch (heuristicFormula)
                    {
                        case HeuristicFormula.Manhattan:
                        default:
                            // All heuristic branches give 0 while heuristicEstimate is 0.
                            newH = (int)(heuristicEstimate * (Math.Abs(newX - end.X) + Math.Abs(newY - end.Y)));
                            break;
                        case HeuristicFormula.MaxDXDY:
                            newH = (int)(heuristicEstimate * (Math.Max(Math.Abs(newX - end.X), Math.Abs(newY - end.Y))));
                            break;
                        case HeuristicFormula.DiagonalShortCut:
                            int h_diagonal = Math.Min(Math.Abs(newX - end.X), Math.Abs(newY - end.Y));
                            int h_diag_straight = Math.Abs(newX - end.X) + Math.Abs(newY - end.Y);
                            newH = (int)(heuristicEstimate * (2 * h_diagonal + (h_diag_straight - 2 * h_diagonal)));
                            break;
                        case HeuristicFormula.Euclidean:
                            newH = (int)(heuristicEstimate * (Math.Sqrt(Math.Pow((newX - end.X), 2) + Math.Pow((newY - end.Y), 2))));
                            break;
                        case HeuristicFormula.EuclideanNoSQR:
                            newH = (int)(heuristicEstimate * (Math.Pow((newX - end.X), 2) + Math.Pow((newY - end.Y), 2)));
                            break;
                        case HeuristicFormula.Custom1:
                            GridCell dxdy = new GridCell(Math.Abs(end.X - newX), Math.Abs(end.Y - newY));
                            int Orthogonal = Math.Abs(dxdy.X - dxdy.Y);
                            int Diagonal = Math.Abs(((dxdy.X + dxdy.Y) - Orthogonal) / 2);
                            newH = (int)(heuristicEstimate * (Diagonal + Orthogonal + dxdy.X + dxdy.Y));
                            break;
                    }
                    if (tieBreaker)
                    {
                        int dx1 = X - end.X;
                        int dy1 = Y - end.Y;
                        int dx2 = start.X - end.X;
                        int dy2 = start.Y - end.Y;
                        int cross = Math.Abs((dx1 * dy2) - (dx2 * dy1));
                        newH = (int)(newH + (cross * 0.001));
                    }

                    //Set the F and parent
                    mCalcGrid[newLocation].F = newG + newH;
                    // The node is pushed after F is set, since the queue orders entries through
                    // CalcGrid.
                    pathOpenList.Push(newLocation);
                    mCalcGrid[newLocation].Status = openedSet;
                }
                // The current node is closed after all its neighbours were handled.
                depth++;
                mCalcGrid[nodeLocation].Status = closedSet;
            }



            // Parent links are followed from the end back to the start. finalPath lists cells end
            // first and start last, in area-relative coordinates, and callers add the area offset.
            if (found)
            {
                pathClosedList.Clear();
                //Track the path back from finish to start
                var finalNodes2 = pathClosedList;

                int xx = end.X;
                int yy = end.Y;
                var closedSetItem = mCalcGrid[end.Y * mWorldWidth + end.X];
                PathFinderNode currentNode;

                currentNode.F = closedSetItem.F;
                currentNode.G = closedSetItem.G;
                currentNode.H = 0;
                currentNode.PX = closedSetItem.PX;
                currentNode.PY = closedSetItem.PY;
                currentNode.X = end.X;
                currentNode.Y = end.Y;

                while (currentNode.X != currentNode.PX || currentNode.Y != currentNode.PY)
                {
                    finalNodes2.Add(currentNode);
                    xx = currentNode.PX;
                    yy = currentNode.PY;
                    closedSetItem = mCalcGrid[yy * mWorldWidth + xx];
                    currentNode.F = closedSetItem.F;
                    currentNode.G = closedSetItem.G;
                    currentNode.H = 0;
                    currentNode.PX = closedSetItem.PX;
                    currentNode.PY = closedSetItem.PY;
                    currentNode.X = xx;
                    currentNode.Y = yy;
                }

                finalNodes2.Add(currentNode);
                // The returned list is the area's shared closed list and is overwritten by the
                // next search on the same area.
                finalPath = finalNodes2;
                return FunctionResultId.Succesfull;
            }
            else
            {
                return FunctionResultId.PathBetweenPointsIsNotWalkable;
            }
        }

        /// <summary>
        /// Reduce by 1 the current action points, if there is no more
        /// action points remaining movements are forced to zero, if there
        /// still are action points remaining, movement then is retrieved
        /// from unit attributes
        /// </summary>
        /// <param name="unit">The unit</param>
        public static void ReduceActionPoint(MapObject unit)
        {
            // One action is spent. A unit with no actions left also loses every remaining move.
            unit.ActionsRemaining -= 1;

            if (unit.ActionsRemaining <= 0)
            {
                unit.MovesRemaining = 0;
                return;
            }

            // A unit with actions left gets its full movement back from
            // GetAttributeValueFromMapObject.
            unit.MovesRemaining = GetAttributeValueFromMapObject(AttributeId.Movement, unit);
        }


        /// <summary>
        /// Perform the spell cast, using a hero and a list of target positions, if
        /// the logic fail the the target will be ignored. If the speel can be casted
        /// AdvancedSpell Caster is assigned to hero. The hero action points reduced,
        /// and some additional flags and events are raised.
        /// </summary>
        /// <param name="character">The Hero</param>
        /// <param name="positions">The target positions</param>
        /// <param name="skill">The spell component with</param>
        /// <param name="holder">The itemHolder where this spell resides</param>
        /// <param name="allowMoveToSpellTarget">Determines whether the spell can move the hero
        /// to the target and cast from there</param>
        public static bool CastSpell(MapObject character, GridCell[] positions, SpecialPowerComponent skill,
            ItemHolder holder, bool allowMoveToSpellTarget)
        {
            // Both flags start true and are cleared by CanSpellBeCasted when a target fails.
            bool hasSight = true;

            bool hasMovements = true;

            // A null positions array skips all range and sight checks and casts at once.
            if (positions != null)
            {
                // hasMovements receives the in-range result from CanSpellBeCasted.
                if (CanSpellBeCasted(positions, character, skill, ref hasMovements, ref hasSight) == false)
                {
                    // Out of range without permission to move ends here with a spoken message. A
                    // target that is in range but out of sight goes on to the move attempt.
                    if (allowMoveToSpellTarget == false && hasMovements == false)
                    {
                        ScriptComponent.CharacterTalk(character, "The target is out of range!");
                        return false;
                    }

                    //try to move to the casting location
                    if (positions.Length <= 1)
                    {
                        // Moving toward the target is tried only for a single target on a cell
                        // other than the caster's.
                        if (positions[0] != character.Position)
                        {
                            if (allowMoveToSpellTarget)
                            {
                                List<PathFinderNode> projectedPath;
                                // The path is searched from the target back to the caster, first
                                // respecting characters and then, if that fails, ignoring them.
                                // Because path lists run end first, index 0 is the caster's cell.
                                FunctionResultId result2 = FindAStarPathBetweenTiles(character.MapAreaRef, character, positions[0], character.Position,
                                    false, character.MovesRemaining, false, out projectedPath, false);

                                GridCell nextPosition = new GridCell(0, 0);
                                if (result2 != FunctionResultId.Succesfull)
                                {
                                    result2 = FindAStarPathBetweenTiles(character.MapAreaRef, character, positions[0], character.Position,
                                                 false, character.MovesRemaining, true, out projectedPath, false);
                                }

                                if (result2 == FunctionResultId.Succesfull)
                                {
                                    nextPosition = new GridCell(character.MapAreaRef.X + projectedPath[1].X, character.MapAreaRef.Y + projectedPath[1].Y);


                                    // cachedPath holds absolute cells from the first step to the
                                    // target.
                                    var cachedPath = new List<GridCell>(projectedPath.Count);
                                    for (int i = 1; i < projectedPath.Count; i++)
                                    {
                                        cachedPath.Add(new GridCell(projectedPath[i].X + character.MapAreaRef.X,
                                            projectedPath[i].Y + character.MapAreaRef.Y));
                                    }
                                    // LastPathHeroMoved keeps the caster's start cell at its front
                                    // followed by cachedPath. The backtrack step in
                                    // CharacterHasMadeHisMove reads this path.
                                    AppData.Session.Data.LastPathHeroMoved.Clear();
                                    AppData.Session.Data.LastPathHeroMoved.Add(new GridCell(character.MapAreaRef.X + projectedPath[0].X,
                                        character.MapAreaRef.Y + projectedPath[0].Y));
                                    AppData.Session.Data.LastPathHeroMoved.AddRange(cachedPath);

                                    // Heroes and other characters use separate movement states.
                                    if (character.CharacterType == CharacterTypeId.Hero)
                                    {
                                        AppData.Session.State = InGameStateId.MoveHero;
                                    }
                                    else
                                    {
                                        AppData.Session.State = InGameStateId.MoveMonster;
                                    }

                                    AppData.Session.Data.ActiveMapObjectMovementPath = cachedPath;
                                    AppData.Session.Data.MovementWaypointIndex = 0;

                                    // The spell, holder and targets are kept in session data while
                                    // the movement state runs. DetermineInteractionTypeWithTile
                                    // reads SpellToCast and SpellTargets.
                                    AppData.Session.Data.SpellHolderToCast = holder;
                                    AppData.Session.Data.SpellToCast = skill;
                                    AppData.Session.Data.SpellTargets = positions;
                                }
                            }
                        }
                    }

                    // Every failed check returns false, including the move attempt.
                    return false;
                }
            }

            // The cast itself: the caster speaks the power's name and the pending spell data is
            // cleared.
            ScriptComponent.CharacterTalk(character, skill.Owner.DisplayName + "!");

            AppData.Session.Data.SpellToCast = null;
            AppData.Session.Data.SpellHolderToCast = null;
            AppData.Session.Data.SpellTargets = null;

            var script = holder.Object.GetComponent<ScriptComponent>();
            if (script != null)
            {
                // Casted runs with the caster as activator and every target cell as a target
                // location.
                script.ClearValues(character, character.MapAreaRef);
                if (positions != null)
                    script.TargetLocations.AddRange(positions);
                script.RaiseEvent(AdvancedScriptEventId.Casted);
            }

            if (holder != null)
            {
                // Each cast uses one charge, and at 0 charges the holder leaves the inventory.
                holder.Stack--;
                if (holder.Stack <= 0)
                {
                    character.Items.Remove(holder);
                }
            }

            // Every successful cast adds 100 to the score.
            AppData.Session.Score += 100;

            // Temporary Mind effects are told a spell was cast.
            character.UseTemporaryAttribute(AttributeId.Mind, TemporaryStatEffectUsageId.OnSpellCast);

            AppData.Session.Data.SpellHolderToCast = holder;

            // Tutorial flags are set for specific power ids when a checkpoint exists.
            if (holder.Object.Id == "spellElixirLife" && AppData.Checkpoint != null)
                AppData.Checkpoint.TutorialHasUsedElixir = true;
            if (holder.Object.Id == "spellDisarmTrap" && AppData.Checkpoint != null)
                AppData.Checkpoint.TutorialHasDisarmedTrap = true;
            if (holder.Object.Id == "spellDetectTraps" && AppData.Checkpoint != null)
                AppData.Checkpoint.TutorialHasDetectedTraps = true;
            if (holder.Object.Id == "spellFirebolt" && AppData.Checkpoint != null)
                AppData.Checkpoint.TutorialHasCastedFirebolt = true;

            return true;
        }

        /// <summary>
        /// Attact to defend against a magic spell
        /// </summary>
        /// <param name="character">The defending character</param>
        /// <returns>Whether the spell was resisted</returns>
        public static bool AttemptResistMagicSpell(MapObject character)
        {
            // A BlockMagicCharges charge is spent first and no dice are rolled. Only without
            // charges does the Mind roll decide.
            bool magicResisted = false;
            if (character.BlockMagicCharges > 0)
            {
                character.BlockMagicCharges--;
                magicResisted = true;
            }
            else

                if (RollDefenceShields(character, DamageType.Magical) > 0)
                {
                    magicResisted = true;
                }

            // A resist shows a text effect and sets MagicResistCheatTimer to 0.
            if (magicResisted == true)
            {
                character.MagicResistCheatTimer = 0f;
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(String.Format("Resist!"), character.Position);
            }

            return magicResisted;
        }

        /// <summary>
        /// Verify if a spell can be casted
        /// </summary>
        /// <param name="positions">The target positions</param>
        /// <param name="hero">The caster</param>
        /// <param name="skill">The spell</param>
        /// <param name="isInRange">Set to false when a target is out of range</param>
        /// <param name="hasLineofSight">Set to false when a target is out of sight</param>
        public static bool CanSpellBeCasted(GridCell[] positions, MapObject hero, SpecialPowerComponent skill,
            ref bool isInRange, ref bool hasLineofSight)
        {
            // Every target must pass both tests.
            hasLineofSight = true;
            isInRange = true;

            if (positions != null)
            {
                // The loop does not stop at the first failure, so both flags reflect all
                // positions.
                for (int i = 0; i < positions.Length; i++)
                {
                    // Sight is checked only when the power requires it.
                    if (skill.LineofSight && !HasLineofSight(hero.Position, positions[i], hero.MapAreaRef))
                    {
                        hasLineofSight = false;
                    }
                    // With MinRange 1, MaxRange 3 and no diagonals, a target 2 cells straight up
                    // passes, while a target one cell away on both axes fails the minimum test.
                    if (!AreCellsinRange(positions[i], hero.Position, skill.MinRange, skill.MaxRange, skill.CanTargetDiagonally))
                    {
                        isInRange = false;
                    }
                }
            }
            if (hasLineofSight)
            {
                if (isInRange)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determine Tile Interaction between a hero and a location
        /// </summary>
        /// <param name="hero">The hero</param>
        /// <param name="location">The tile location</param>
        /// <param name="tile">The tile for the interaction resides</param>
        /// <returns>A single TileInteractionId</returns>
        public static TileInteractionId DetermineInteractionTypeWithTile(MapObject hero, GridCell location,
            ref MapObject tile)
        {
            // Calls the full overload and discards the sight and range flags.
            bool inSight = false;
            bool inRange = false;

            return DetermineInteractionTypeWithTile(hero, location, ref tile, ref inSight, ref inRange);
        }

        /// <summary>
        /// Determine Tile Interaction between a hero and a location
        /// </summary>
        /// <param name="hero">The hero</param>
        /// <param name="location">The tile location</param>
        /// <param name="tile">The tile for the interaction resides</param>
        /// <param name="inSight">Set to false when the target is out of sight</param>
        /// <param name="inRange">Set to false when the target is out of range</param>
        /// <returns>A single TileInteractionId</returns>
        public static TileInteractionId DetermineInteractionTypeWithTile(MapObject hero, GridCell location,
            ref MapObject tile, ref bool inSight, ref bool inRange)
        {
            //Get the items in the location
            var list = AppHelpers.FindMapbojectsOnTile(hero.MapAreaRef, location.X, location.Y);


            //Validate whether the spell can be casted or not
            if (AppData.Session.Data.ActiveMapObject == hero && AppData.Session.Data.SpellToCast != null)
            {
                // While the active hero has a spell selected, the only possible answers are
                // CastSpell and None, whatever the cell holds.
                if (CanSpellBeCasted(AppData.Session.Data.SpellTargets, hero, AppData.Session.Data.SpellToCast, ref inRange, ref inSight))
                    return TileInteractionId.CastSpell;
                else
                    return TileInteractionId.None;
            }

            //When playing heroes change automatically just not do it, this also helps things like don't compute
            //things twiche because the function is called to compute path colors on the first place
            if (AppData.Session.SessionModeId != GameSessionModeId.Multiplayer)
            {
                // The checks below run in a fixed priority and the first match wins: change
                // character (single player only), attack, pickup, activate pickup, search, door,
                // chest, teleporter, breakable treasure, trigger, item trigger, stairs, village
                // stairs, interact from the turn hero's cell, and falling floor.
                for (int i = 0; i < list.Count; i++)
                {
                    // minRange means orthogonally adjacent or overlapping, and maxRange also
                    // allows diagonals. Both are measured over all cells of both objects.
                    bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                    bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);


                    // A click on another living hero of the same team that belongs to this player
                    // switches to that hero, unless the ruleset picks the next character by
                    // itself.
                    if (list[i].Type == MapObjectType.Character &&
                        !AppData.Session.Ruleset.AutoselectNextCharacter &&
                        hero != list[i] && AreFriends(list[i], hero) &&
                        AppData.Session.IsMyHero(list[i]) &&
                        list[i].IsDead == false &&
                        list[i].IsExitedDungeon == false)
                    {
                        tile = list[i];
                        return TileInteractionId.ChangeCharacter;
                    }
                }
            }

            //enemy's first, for some special conditions in the map design
            for (int i = 0; i < list.Count; i++)
            {
                // Dead and hidden objects cannot be attacked.
                if (list[i].IsDead || list[i].IsHidden)
                    continue;

                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);

                // CanAttack sets inSight and inRange, so callers learn why an attack was refused.
                if (list[i].Type == MapObjectType.Character && AreEnemies(hero, list[i]) && CanAttack(hero, list[i], ref inSight, ref inRange))
                {
                    tile = list[i];
                    return TileInteractionId.Attack;
                }
            }

            //Pickups
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);


                // Pickups can be taken from any adjacent cell, diagonals included.
                if (list[i].Type == MapObjectType.Pickup && list[i].IsHidden == false && maxRange)
                {
                    tile = list[i];
                    return TileInteractionId.Pickup;
                }
            }


            //Pickups don't need an inventory slot
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);


                // Same rule as pickups, for objects that act on use instead of going into the
                // inventory.
                if (list[i].Type == MapObjectType.ActivatePickup && list[i].IsHidden == false && maxRange)
                {
                    tile = list[i];
                    return TileInteractionId.ActivatePickup;
                }
            }

            //Other available operations
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);


                // Searching needs orthogonal adjacency and works only once per object.
                if (list[i].Type == MapObjectType.Searchable && list[i].HasSearched == false && minRange)
                {
                    if (list[i].IsHidden == false)
                    {
                        tile = list[i];
                        return TileInteractionId.Search;
                    }
                }
            }
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);

                // Closed doors open from any adjacent cell, diagonals included.
                if (list[i].Type == MapObjectType.Door && list[i].IsOpen == false)
                {
                    if (maxRange)
                    {
                        tile = list[i];
                        return TileInteractionId.OpenDoor;
                    }
                }
            }
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);


                // Chests are offered in any state; PerformActionOnTile returns early for an open
                // chest.
                if (list[i].Type == MapObjectType.Chest)
                {
                    if (maxRange)
                    {
                        tile = list[i];
                        return TileInteractionId.OpenChest;
                    }
                }
            }
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);

                // Teleporters and area changes share one interaction and both need a visible
                // object within diagonal reach.
                if ((list[i].Type == MapObjectType.Teleporter && list[i].IsHidden == false && maxRange != false) ||
                    (list[i].Type == MapObjectType.ChangeArea && list[i].IsHidden == false && maxRange != false))
                {
                    tile = list[i];
                    return TileInteractionId.ActivateTeleporter;
                }
            }
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);


                // Only unbroken treasures can be broken.
                if (list[i].Type == MapObjectType.BreakableTreasure && list[i].IsBroken == false)
                {
                    if (maxRange)
                    {
                        tile = list[i];
                        return TileInteractionId.BreakTreasure;
                    }
                }
            }

            //generic trigger
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);
                // A generic trigger works once; PerformActionOnTile sets HasTriggered.
                if (maxRange && list[i].Type == MapObjectType.Trigger && list[i].HasTriggered == false)
                {
                    tile = list[i];
                    return TileInteractionId.Interact;
                }
            }
            //generic item trigger ites in inventory required
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);
                bool maxRange = AreMapObjectsWithinDistance(list[i], hero, 1, true);
                // Same as the generic trigger, but PerformActionOnTile also needs an item in the
                // hero's inventory.
                if (maxRange && list[i].Type == MapObjectType.ItemTrigger && list[i].HasTriggered == false)
                {
                    tile = list[i];
                    return TileInteractionId.InteractWithInventory;
                }
            }

            //stairs
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);

                // Stairs and village stairs need orthogonal adjacency.
                if (minRange && list[i].Type == MapObjectType.Stairs)
                {
                    tile = list[i];
                    return TileInteractionId.EnterStairs;
                }
            }

            //Village stairs
            for (int i = 0; i < list.Count; i++)
            {
                bool minRange = AreMapObjectsWithinDistance(list[i], hero, 1, false);

                if (minRange && list[i].Type == MapObjectType.StairsVillage)
                {
                    tile = list[i];
                    return TileInteractionId.ReturnVillage;
                }
            }

            //NPCs
            for (int i = 0; i < list.Count; i++)
            {
                //very weird, but helps the user not be caught with the same behaviour
                //a dumb fix but necessary, a prime example is the kitchen door, where
                //chance is the characters will be overlapping

                if (list[i].IsInteract == true && list[i].InteractFrom == AppData.Session.HeroTurnRef.Position)
                {
                    // This object has IsInteract set and lists the turn hero's current cell as
                    // InteractFrom. That cell is read from HeroTurnRef, which must not be null.
                    tile = list[i];
                    return TileInteractionId.Interact;
                }
            }

            // Falling floors need no range check.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Type == MapObjectType.FallingFloor)
                {
                    tile = list[i];
                    return TileInteractionId.Jumb;
                }
            }

            return TileInteractionId.None;
        }


        /// <summary>
        /// Performs a certain operation on the tile, by the type of the tile.
        /// </summary>
        /// <param name="hero">The hero.</param>
        /// <param name="location">The location.</param>
        /// <param name="tile">The tile.</param>
        /// <param name="interactId">The interact id.</param>
        public static void PerformActionOnTile(MapObject hero, GridCell location, MapObject tile, TileInteractionId interactId)
        {
            // Carries out the interaction that DetermineInteractionTypeWithTile chose. Each case
            // updates the score, the tutorial flags and the session state as needed.
            switch (interactId)
            {

                case TileInteractionId.ActivateTeleporter:
                    if (AppData.Checkpoint != null)
                        AppData.Checkpoint.TutorialHasUsedSecretPassage = true;
                    // The tutorial flag is set before the hero moves.
                    ActivateTeleporter(hero, tile);
                    break;
                case TileInteractionId.InteractWithInventory:
                    {
                        // The hero must carry an item whose Id equals the tile's DropId.
                        bool foundItem = false;
                        for (int i = 0; i < hero.Items.Count; i++)
                        {
                            if (hero.Items[i].Object.Id == tile.DropId)
                            {
                                foundItem = true;
                            }
                        }

                        // One charge of the first matching holder is used after the OnTrigger
                        // event, and the holder is removed at 0 charges.
                        if (foundItem == true)
                        {
                            tile.HasTriggered = true;
                            var sc2 = tile.GetComponent<ScriptComponent>();
                            if (sc2 != null)
                            {
                                sc2.ClearValues(hero, tile.MapAreaRef);
                                sc2.TargetLocations.Add(tile.Position);
                                sc2.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                            }
                            AppAudio.PlaySfx(SoundId.StoneTrigger);
                            ScriptComponent.CharacterTalk(hero, "That fit perfectly!");

                            //remove the object
                            for (int i = 0; i < hero.Items.Count; i++)
                            {
                                if (hero.Items[i].Object.Id == tile.DropId)
                                {
                                    hero.Items[i].Stack--;
                                    if (hero.Items[i].Stack <= 0)
                                    {
                                        hero.Items.Remove(hero.Items[i]);
                                    }
                                    break;
                                }
                            }

                        }
                        else
                        {
                            ScriptComponent.CharacterTalk(hero, "I don't have the required items");
                        }
                        break;
                    }
                case TileInteractionId.Interact:
                    //slime block for example
                    tile.HasTriggered = true;
                    // HasTriggered was set just above, so DetermineInteractionTypeWithTile no
                    // longer offers trigger or item-trigger actions for this object.
                    var sc = tile.GetComponent<ScriptComponent>();
                    if (sc != null)
                    {
                        sc.ClearValues(hero, tile.MapAreaRef);
                        sc.TargetLocations.Add(tile.Position);
                        sc.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                    }
                    AppAudio.PlaySfx(SoundId.StoneTrigger);

                    if (AppData.Checkpoint != null)
                        AppData.Checkpoint.TutorialHasUsedTrigger = true;

                    break;
                case TileInteractionId.Search:
                    // Searching adds 50 points whether or not the object has a script.
                    AppData.Session.Score += 50;
                    var script = tile.GetComponent<ScriptComponent>();
                    if (script != null)
                    {
                        AppAudio.PlaySfx(SoundId.Search);
                        script.ClearValues(hero, tile.MapAreaRef);
                        script.TargetLocations.Add(tile.Position);
                        script.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                    }

                    if (AppData.Checkpoint != null)
                        AppData.Checkpoint.TutorialHasSearch = true;

                    break;
                case TileInteractionId.Attack:

                    // Fills the battle data the same way AttemptRetaliationAttack does, with the
                    // hero as attacker and the tile as the only defender.
                    AppData.Session.Data.Attacker = hero;
                    AppData.Session.Data.AttackDamageType = hero.DamageType;
                    AppData.Session.Data.IsDefaultAttack = true;

                    AppData.Session.Data.Defenders.Clear();
                    AppData.Session.Data.Defenders.Add(tile);

                    AppData.Session.Data.AttackSkullsExtra = 0;
                    if (AppData.Session.Data.Attacker.AttackType == AttackType.Melee)
                    {
                        AppData.Session.State = InGameStateId.BattleAttack;
                    }
                    else
                    {
                        AppAudio.PlaySfx(AppData.Session.Data.Attacker.AttackSound);

                        AppData.Session.State = InGameStateId.Projectiles;
                        AppData.Session.Data.Projectiles.Clear();
                        // Ranged attacks launch a projectile with no bounces.
                        Projectile p = LaunchProjectile(hero.Position, tile.Position, hero, tile, hero.MapAreaRef, 0);
                    }

                    break;
                case TileInteractionId.BreakTreasure:
                    var script2 = tile.GetComponent<ScriptComponent>();
                    if (script2 != null)
                    {
                        script2.ClearValues(hero, tile.MapAreaRef);
                        script2.TargetLocations.Add(tile.Position);
                        script2.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                    }

                    if (AppData.Checkpoint != null)
                        AppData.Checkpoint.TutorialHasBreakedTreasure = true;

                    if (tile.DropId != null)
                    {
                        // The drop appears on the treasure's own cell, gets its script component,
                        // and is registered with the map control.
                        MapObject newItem = CreateMapObjectFromTemplate(tile.DropId, hero.MapAreaRef, tile.Position);

                        CreateScriptRefComponent(newItem, newItem.MapAreaRef.MapRef);

                        App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(newItem);
                    }

                    // The 25 points are given only when IsBroken is set at this point, after the
                    // OnTrigger event.
                    if (tile.IsBroken)
                    {
                        AppData.Session.Score += 25;
                    }

                    break;
                case TileInteractionId.EnterStairs:
                    //Should be dealt before
                    throw new Exception("must be dealt before");
                case TileInteractionId.InteractWithNpc:
                    // The NPC becomes the hero's interaction target, and the option and item lists
                    // are emptied for the next dialogue.
                    hero.InteractableObject = tile;
                    hero.InteractInteractOptions.Clear();
                    hero.InteractItems.Clear();
                    break;
                case TileInteractionId.ReturnVillage:
                    // This case needs AppData.Checkpoint, unlike the others, which test it for
                    // null. The order is: load the after-village data, mark the party as in the
                    // village, lower ProgressMeter by one, save both files and delete the _state
                    // file.
                    AppData.Checkpoint.LoadFromDiskAfterVillage();
                    AppData.Checkpoint.IsInVillage = true;
                    AppData.Checkpoint.ProgressMeter--;
                    AppData.Checkpoint.SaveToDisk();
                    AppData.Checkpoint.SaveToDiskAfterVillage();
                    CheckpointData.DeleteFile(AppData.Checkpoint.SaveFileName + "_state");

                    // The screen fades to black and the presentation is set to load the game once
                    // the fade ends.
                    App.Singleton.MainPage.TurntoBlack(4.0f);
                    PresentationData.State = PresentationStateId.FadeoutLoadGame;

                    break;
                case TileInteractionId.OpenChest:
                    // An open chest gives nothing again.
                    if (tile.IsOpen)
                        return;
                    if (AppData.Checkpoint != null)
                        AppData.Checkpoint.TutorialHasOpenedChest = true;
                    // 150 points and the open sound come before the chest's script runs.
                    AppData.Session.Score += 150;
                    AppAudio.PlaySfx(SoundId.ChestOpen);
                    var script3 = tile.GetComponent<ScriptComponent>();
                    if (script3 != null)
                    {
                        script3.ClearValues(hero, tile.MapAreaRef);
                        script3.TargetLocations.Add(tile.Position);
                        script3.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                    }

                    if (tile.DropId != null)
                    {
                        GridCell position = tile.Position;
                        // The drop goes to a random free visible cell within three rings around
                        // the chest. If none is found, no drop appears.
                        if (FindEmptyTileAroundPosition(tile.Position, tile.MapAreaRef, ref position))
                        {
                            MapObject newItem = CreateMapObjectFromTemplate(tile.DropId, hero.MapAreaRef, position);

                            CreateScriptRefComponent(newItem, newItem.MapAreaRef.MapRef);

                            App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(newItem);
                        }
                    }
                    break;
                case TileInteractionId.OpenDoor:
                    var script4 = tile.GetComponent<ScriptComponent>();
                    if (script4 != null)
                    {
                        script4.ClearValues(hero, tile.MapAreaRef);
                        script4.TargetLocations.Add(tile.Position);
                        script4.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                    }

                    if (AppData.Checkpoint != null)
                        AppData.Checkpoint.TutorialHasUsedOpenDoor = true;

                    // The 15 points are given only when the door is open after its OnTrigger
                    // event.
                    if (tile.IsOpen)
                    {
                        AppData.Session.Score += 15;
                    }
                    break;
                case TileInteractionId.Jumb:
                    // Jumping starts a roll for the hero alone.
                    AppData.Session.Data.Rollers.Clear();
                    AppData.Session.Data.RollNumbers.Clear();
                    AppData.Session.State = InGameStateId.Roll;
                    AppData.Session.Data.Rollers.Add(hero);
                    // Random.Next(1, 11) gives a number from 1 to 10.
                    AppData.Session.Data.RollNumbers.Add(AppData.Session.Random.Next(1, 11));
                    AppData.Session.Data.Script = new ScriptComponent();
                    // The JumbTileNew script is prepared with the hero and the falling floor's
                    // cell but not raised here.
                    AppData.Session.Data.Script.Scripts = AppData.Templates.FindTemplate("ScriptRef", "JumbTileNew");
                    AppData.Session.Data.Script.ClearValues(hero, hero.MapAreaRef);
                    AppData.Session.Data.Script.TargetLocations.Add(tile.Position);

                    break;
                case TileInteractionId.Pickup:
                    {
                        //If a pickup can't be completed due to inventoryState, don't hide it
                        //becaus it whil vanish wasting opportunities for the player
                        tile.IsHidden = true;

                        // The tile is already hidden at this point. IsHidden then serves as the
                        // success flag: a failed CreateHolderPower makes the tile visible again,
                        // and gold and the 30 points are given only while it stays hidden.
                        var script5 = tile.GetComponent<ScriptComponent>();
                        if (script5 != null)
                        {
                            script5.ClearValues(hero, tile.MapAreaRef);
                            script5.TargetLocations.Add(tile.Position);
                            script5.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                        }

                        if (tile.DropId != null)
                        {
                            if (tile.Id == "ShortSwordPickup" && AppData.Checkpoint != null)
                                AppData.Checkpoint.TutorialHasDiscoveredWeapon = true;

                            bool isItem = AppData.Templates.IsTemplateIdOfType(tile.DropId, "ItemComponent");

                            // A tile with gold and no DropId always pays out.
                            if (CreateHolderPower(tile.DropId, hero) != null)
                            {
                                AppAudio.PlaySfx(SoundId.PickupItem);
                            }
                            else
                            {
                                tile.IsHidden = false;
                            }
                        }

                        // Score grows by three times the gold, and the gold also goes to the party
                        // purse.
                        if (tile.Gold != 0 && tile.IsHidden == true)
                        {
                            AppData.Session.Score += tile.Gold * 3;
                            AppAudio.PlaySfx(SoundId.PickupGold);
                            AppData.Session.PartyGold += tile.Gold;

                            App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(
                                "+" + tile.Gold + " gold pieces", hero.Position);
                        }
                        if (tile.IsHidden == true)
                        {
                            AppData.Session.Score += 30;
                        }

                        // If the hero died during the pickup, for example from its script, and was
                        // the leader, a new leader is chosen.
                        if (hero.IsDead && AppData.Session.LeaderHeroRef == hero)
                        {
                            SearchForNewLeader();
                        }
                    }
                    break;
                case TileInteractionId.ActivatePickup:
                    // An activated pickup stays hidden for good and gives 100 points.
                    tile.IsHidden = true;

                    // Its script runs with the hero's cell as target location instead of the
                    // pickup's.
                    var script6 = tile.GetComponent<ScriptComponent>();
                    if (script6 != null)
                    {
                        script6.ClearValues(hero, hero.MapAreaRef);
                        script6.TargetLocations.Add(hero.Position);
                        script6.RaiseEvent(AdvancedScriptEventId.OnTrigger);
                    }
                    AppData.Session.Score += 100;

                    break;
                default:
                    break;
            }
        }

        #region Performs Tile Operations


        /// <summary>
        /// Activates the teleporter to the given hero.
        /// </summary>
        /// <param name="activator">The activator.</param>
        /// <param name="teleporter">The teleporter.</param>
        public static void ActivateTeleporter(MapObject activator, MapObject teleporter)
        {
            // The destination is the map object whose name matches LinkToObject anywhere in the
            // map. With no match nothing happens.
            MapObject link = AppHelpers.FindGlobalMapObjectWithName(teleporter.MapAreaRef.MapRef, teleporter.LinkToObject);
            if (link != null)
            {
                // A teleport also counts as an intervention turn, so the gap rule in AdvanceTurn
                // delays the next intervention.
                AppData.Session.Azkallor.LastTurnIntervened = AppData.Session.Turn;

                // With no onward link, the hero lands on the destination's own cell.
                GridCell offset = new GridCell(0, 0);
                //Teleportier should be off;
                if (link.LinkToObject != null && link.LinkToObject != string.Empty)
                {
                    // When the destination links onward, it is revealed and the arrival offset
                    // depends on its RenderAngle. 0 or 360 gives +1 on Y, 90 gives -1 on X, 180
                    // gives -1 on Y and 270 gives +1 on X. Any other angle lands on the
                    // destination cell.
                    link.IsHidden = false;

                    if (Math.Abs(link.RenderAngle) == 0)
                    {
                        offset = new GridCell(0, 1);
                    }
                    else if (Math.Abs(link.RenderAngle) == 90)
                    {
                        offset = new GridCell(-1, 0);
                    }
                    else if (Math.Abs(link.RenderAngle) == 180)
                    {
                        offset = new GridCell(0, -1);
                    }
                    else if (Math.Abs(link.RenderAngle) == 270)
                    {
                        offset = new GridCell(1, 0);
                    }
                    else if (Math.Abs(link.RenderAngle) == 360)
                    {
                        offset = new GridCell(0, 1);
                    }
                }

                // If the arrival cell is blocked, the 3x3 block around it is scanned row by row
                // from the top-left and the first open cell is used. If none is open, the blocked
                // cell is used anyway.
                if (IsTilePathBlocked(link.MapAreaRef, link.Position + offset))
                {
                    bool found = false;

                    //espectially caringe for platform wheels because it has
                    //corners fallinge in angles sometimes
                    for (int i = -1; i <= 1; i++)
                    {
                        for (int j = -1; j <= 1; j++)
                        {
                            if (!IsTilePathBlocked(link.MapAreaRef, link.Position + offset + new GridCell(j, i)))
                            {
                                found = true;
                                offset += new GridCell(j, i);
                                break;
                            }
                        }

                        if (found)
                            break;
                    }
                }

                // AlterPosition moves the hero into the destination's area and may set off traps
                // there.
                AlterPosition(activator, link.Position + offset, link.MapAreaRef);
                activator.SetVisualPositionFromGridPosition();
                // Visibility is recomputed for the new area straight after the move.
                AppFunctionsManager.ComputeHeroVisibility(activator.MapAreaRef);
                bool centerMap = true;
                // In multiplayer, the camera follows only the local player's own hero.
                if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer &&
                    activator != AppData.Session.HeroRefs[AppData.NetworkScript.MyPlayer.PlayerIndex])
                {
                    centerMap = false;
                }
                if (centerMap)
                {
                    App.Singleton.MainPage.GameControl.MapControl.CenterToObject(activator, Controls.CenterAnimationId.Fast);
                    App.Singleton.MainPage.GameControl.MapControl.MouseGridPosition = activator.Position;
                }
            }
        }

        /// <summary>
        /// Builds a map from a given tile quad order system.
        /// </summary>
        /// <param name="map">The map</param>
        public static void CreateMapFromAlgorithmInterconnectedRooms(Map map)
        {
            // Builds a single generated area of 64 by 64 cells.
            MapArea mapArea = new MapArea();
            map.Areas.Add(mapArea);

            RandomDungeonGeneratorInterconnectedRooms dungeonBuilder = new
                RandomDungeonGeneratorInterconnectedRooms(64, 64);
            dungeonBuilder.BuildRandomDungeon();

            // Monster tiles pass this first filter but fall through the id chain below and are
            // skipped, so only walls, floors, doors and the start location become objects.
            for (int i = 0; i < dungeonBuilder.SingleTiles.Count; i++)
            {
                if (dungeonBuilder.SingleTiles[i].Id != RandomTileId.Wall &&
                   dungeonBuilder.SingleTiles[i].Id != RandomTileId.Floor &&
                   dungeonBuilder.SingleTiles[i].Id != RandomTileId.Door &&
                   dungeonBuilder.SingleTiles[i].Id != RandomTileId.Monster &&
                   dungeonBuilder.SingleTiles[i].Id != RandomTileId.StartLocation)
                    continue;

                string id = null;
                if (dungeonBuilder.SingleTiles[i].Id == RandomTileId.Wall)
                {
                    id = "DungeonWall";
                }
                else if (dungeonBuilder.SingleTiles[i].Id == RandomTileId.Floor)
                {
                    id = "DungeonFloor";
                }
                else if (dungeonBuilder.SingleTiles[i].Id == RandomTileId.StartLocation)
                {
                    id = "StartLocation";
                }
                else if (dungeonBuilder.SingleTiles[i].Id == RandomTileId.Door)
                {
                    id = "Door";
                }
                else
                    continue;




                // Each object takes its values from the template named by the chosen id.
                MapObject mapObject = new MapObject();
                XmlData xmlData = AppData.Templates.FindTemplate("MapObject", id);

                AppData.Templates.SetTemplateValuesOnObject(mapObject, xmlData);
                mapObject.Position = new GridCell(dungeonBuilder.SingleTiles[i].X, dungeonBuilder.SingleTiles[i].Y);
                mapObject.SetVisualPositionFromGridPosition();
                mapArea.MapObjects.Add(mapObject);
                mapObject.MapAreaRef = mapArea;
                // Tile lists are filled only if the area already has them. CreateMap rebuilds them
                // afterwards from MapObjects.
                if (mapArea.Tiles != null)
                {
                    List<MapObject> list = mapArea.Tiles[AppHelpers.GetSingleMapRelativeIndex(mapObject)];
                    list.Add(mapObject);
                }
            }
        }

        /// <summary>
        /// Hero enters stairs
        /// </summary>
        /// <param name="hero">The hero</param>
        /// <param name="tile">The stairs</param>
        public static void HeroEnterStairs(MapObject hero, MapObject tile)
        {
            // The hero leaves play and the party scores 500 points.
            AppAudio.PlaySfx(SoundId.LevelComplete);

            // Exited and hidden: CanTargetBeAttacked, the turn hand-over and the leader search all
            // skip this hero from now on.
            hero.IsExitedDungeon = true;
            hero.IsHidden = true;

            int counter = 0;

            AppData.Session.Score += 500;

            // Counts heroes that are dead or have left the dungeon, this hero included.
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                if (AppData.Session.HeroRefs[i].IsDead == true ||
                    AppData.Session.HeroRefs[i].IsExitedDungeon == true)
                {
                    counter++;
                }
            }

            // Victory needs every hero to be dead or out. There is no active object or turn hero
            // after that.
            if (counter == AppData.Session.HeroRefs.Count)
            {
                AppData.Session.Data.ActiveMapObject = null;
                AppData.Session.HeroTurnRef = null;
                AppData.Session.State = InGameStateId.VictoryScreen;

                //trigger victory scripts
                AppData.Session.Map.Script.RaiseEvent(AdvancedScriptEventId.OnEnd);

                // GameEnded is checked by FindOutWhosPlayingNextAfterDialogue.
                AppData.Session.Data.GameEnded = true;
            }
            else
            {
                // Otherwise a new leader takes over, and if that hero has no actions left the turn
                // is handed over at once.
                SearchForNewLeader();
                if (AppData.Session.HeroTurnRef != null &&
                    AppData.Session.HeroTurnRef.ActionsRemaining <= 0)
                {
                    CharacterHasMadeHisMove(AppData.Session.HeroTurnRef);
                }
            }
        }


        /// <summary>
        /// Creates the hero character.
        /// </summary>
        /// <param name="characterId">The character id.</param>
        public static MapObject CreateHeroCharacter(string characterId)
        {
            // Single-level template, with no parent lookup as in CreateMapObjectFromTemplate. The
            // object belongs to no area; callers set its area and position.
            XmlData xmlHero2Child = AppData.Templates.FindTemplate("MapObject", characterId);
            MapObject mo = new MapObject();
            mo.XmlData = xmlHero2Child;
            AppData.Templates.SetTemplateValuesOnObject(mo, xmlHero2Child);

            mo.SetVisualPositionFromGridPosition();

            // Moves and health come from effective attributes, and each hero starts with 1 action
            // and 1 skill point.
            mo.MovesRemaining = GetAttributeValueFromMapObject(AttributeId.Movement, mo);
            mo.Health = GetAttributeValueFromMapObject(AttributeId.Life, mo);
            mo.SkillPoints = 1;
            mo.ActionsRemaining = 1;

            mo.SetVisualPositionFromGridPosition();

            // Racial abilities come before skills, and repeated ids stack through
            // CreateHolderPower.
            if (mo.RacialAbilities != null)
            {
                for (int j = 0; j < mo.RacialAbilities.Length; j++)
                {
                    CreateHolderPower(mo.RacialAbilities[j], mo);
                }
            }

            if (mo.SkillIds != null)
            {
                for (int j = 0; j < mo.SkillIds.Length; j++)
                {
                    CreateHolderPower(mo.SkillIds[j], mo);
                }
            }

            // Textures are loaded before the hero is returned.
            PresentatorHelpers.LoadTexturesForMapobject(mo);
            return mo;
        }


        #endregion

        /// <summary>
        /// Computes how many charges of the specified item a specified have.
        /// </summary>
        /// <param name="id">The item id.</param>
        /// <param name="hero">The hero.</param>
        public static int GetChargesForItemOnHero(string id, MapObject hero)
        {
            // Returns the Stack of the first holder with this id in any slot, or 0 when there is
            // none.
            for (int j = 0; j < hero.Items.Count; j++)
            {
                if (hero.Items[j].Object.Id == id)
                {
                    return hero.Items[j].Stack;
                }
            }
            return 0;
        }

        /// <summary>
        /// Creates gamerefs from a given xml node.
        /// </summary>
        /// <param name="xmlMap">The data.</param>
        public static Map CreateMap(XmlData xmlMap)
        {
            // Builds a playable Map in three passes: objects from XML or the generator, then
            // per-area sizes and grids, then the links between checks and conditions.
            var map = new Map();

            List<XmlData> scripts = new List<XmlData>();

            List<XmlData> scriptRefs = new List<XmlData>();
            // Every ScriptRef node in the whole tree becomes available to
            // CreateScriptRefComponent.
            AppHelpers.FindAllXmlTypes("ScriptRef", xmlMap, scriptRefs);
            map.ScriptRefs.AddRange(scriptRefs);

            // Only direct Event children form the map's own script.
            for (int i = 0; i < xmlMap.Children.Count; i++)
            {
                if (xmlMap.Children[i].Type == "Event")
                {
                    scripts.Add(xmlMap.Children[i]);
                }
            }
            var xmlAllEventsNodeOld = new XmlData();
            xmlAllEventsNodeOld.Children.AddRange(scripts);

            // The map script is set before template values are applied to the map.
            map.Script.Scripts = xmlAllEventsNodeOld;

            AppData.Templates.SetTemplateValuesOnObject(map, xmlMap);

            // Manual maps are read from XML, and any other generation mode uses the room
            // generator.
            if (map.MapGenerationAlgorithm == MapGenerationAlgorithmId.Manual)
            {
                CreateGameObjectFromXml(xmlMap, map, null, null, 0);
            }
            else
            {
                CreateMapFromAlgorithmInterconnectedRooms(map);
            }

            // The session becomes the map's game reference before the areas are sized.
            map.GameRef = AppData.Session;

            //Pass 2, store size of maps and init all tile arrays.
            for (int i = 0; i < map.Areas.Count; i++)
            {
                // Each area is sized from its objects. X and Y are the smallest anchor
                // coordinates, and Width and Height reach to the furthest covered cell.
                int maxWidth = int.MinValue;
                int maxHeight = int.MinValue;
                int minWidth = int.MaxValue;
                int minHeight = int.MaxValue;

                var area = map.Areas[i];
                area.MapRef = map;
                for (int j = 0; j < area.MapObjects.Count; j++)
                {
                    MapObject mapObject = area.MapObjects[j];

                    if (mapObject.Position.X + mapObject.Size.X > maxWidth)
                    {
                        maxWidth = mapObject.Position.X + mapObject.Size.X;
                    }
                    if (mapObject.Position.Y + mapObject.Size.Y > maxHeight)
                    {
                        maxHeight = mapObject.Position.Y + mapObject.Size.Y;
                    }
                    if (mapObject.Position.X < minWidth)
                    {
                        minWidth = mapObject.Position.X;
                    }
                    if (mapObject.Position.Y < minHeight)
                    {
                        minHeight = mapObject.Position.Y;
                    }
                }

                // Objects at (2,3) of size 1x1 and at (5,4) of size 2x1 give X 2, Y 3, Width 7 - 2
                // = 5 and Height 5 - 3 = 2.
                area.Width = maxWidth - minWidth;
                area.Height = maxHeight - minHeight;
                area.X = minWidth;
                area.Y = minHeight;

                // All per-cell arrays use Width * Height entries, indexed as row * Width + column.
                area.tilePathIsBlocked = new bool[area.Width * area.Height];
                area.tilePathIsTraped = new bool[area.Width * area.Height];
                area.TilesDiscovered = new bool[area.Width * area.Height];
                area.TilesWithObjects = new bool[area.Width * area.Height];
                area.TilesVisible = new bool[area.Width * area.Height];
                area.Tiles = new List<MapObject>[area.Width * area.Height];
                area.staticPathClosedList = new List<PathFinderNode>(250);
                // CalcGrid's size is computed from the dimensions cast to ushort, matching the
                // ushort coordinates the path finder uses.
                area.CalcGrid = new PathFinderNodeFast[(ushort)area.Width * (ushort)area.Height];
                // The queue orders entries through CalcGrid and starts with a capacity of 15000.
                area.staticPathPriorityQue = new PriorityQueueB<int>(new ComparePFNodeMatrix(area.CalcGrid), 15000);

                // Every cell gets an empty list, so later lookups never see null.
                for (int k = 0; k < area.Tiles.Length; k++)
                {
                    area.Tiles[k] = new List<MapObject>();
                }

                //Helper loads all textures of map objects
                for (int t = 0; t < area.MapObjects.Count; t++)
                {
                    MapObject mapObject = area.MapObjects[t];
                    // Each object is listed in every cell it covers, and TilesWithObjects marks
                    // those cells.
                    GridCell position = AppHelpers.GetRelativePosition(area.MapObjects[t]);
                    for (int k = 0; k < mapObject.Size.Y; k++)
                    {
                        for (int j = 0; j < mapObject.Size.X; j++)
                        {
                            area.Tiles[(position.Y + k) * area.Width + position.X + j].Add(area.MapObjects[t]);
                            area.TilesWithObjects[(position.Y + k) * area.Width + position.X + j] = true;
                        }
                    }

                    //take into account tile images
                    if (mapObject.Tileset != null)
                    {
                        // Tileset objects get their 1-based tile column and row inserted before
                        // the last four characters of the path. wall.png with TileIndex (0,2)
                        // becomes wall13.png.
                        var newImageIndex = (1 + mapObject.TileIndex.X).ToString() + (1 + mapObject.TileIndex.Y);
                        var pathChanged = mapObject.Tileset.Insert(mapObject.Tileset.Length - 4, newImageIndex);
                        PresentatorHelpers.LoadTexture(pathChanged);
                    }
                    else
                        PresentatorHelpers.LoadTexturesForMapobject(mapObject);
                }
            }

            //Pass 3, check relationship between conditions and checks
            for (int i = 0; i < map.Checks.Count; i++)
            {
                // Each check is linked to its conditions by name, and each found condition records
                // the check among its Watchers. An unmatched name leaves a null entry in
                // ConditionRefs.
                if (map.Checks[i].ConditionNames != null)
                {
                    map.Checks[i].ConditionRefs = new Condition[map.Checks[i].ConditionNames.Length];

                    for (int j = 0; j < map.Checks[i].ConditionNames.Length; j++)
                    {
                        for (int k = 0; k < map.Conditions.Count; k++)
                        {
                            if (map.Conditions[k].Name == map.Checks[i].ConditionNames[j])
                            {
                                if (map.Conditions[k].Watchers == null)
                                {
                                    map.Conditions[k].Watchers = new List<ConditionCheck>();
                                }
                                map.Conditions[k].Watchers.Add(map.Checks[i]);
                                map.Checks[i].ConditionRefs[j] = map.Conditions[k];
                                break;
                            }
                        }
                    }
                }
            }

            return map;
        }


        /// <summary>
        /// Create a single gameObject based on xml information, all
        /// objects are create refer to this function when possible
        /// </summary>
        /// <param name="data">The Xml Data Tree</param>
        /// <param name="map">The map reference</param>
        /// <param name="activeArea">The activeMap</param>
        /// <param name="regionContainer">Regions on the map for sub-rectangles</param>
        /// <param name="angle">The angle to rotate the created object</param>
        public static void CreateGameObjectFromXml(XmlData data, Map map, MapArea activeArea, MapRegion regionContainer, int angle)
        {
            // No position override is used.
            CreateGameObjectFromXml(data, map, activeArea, regionContainer, angle, null);
        }


        /// <summary>
        /// Creates a script ref component, by looking the references passed by the mapobject,
        /// or in the template list, if a valid script is found, a script component
        /// is created and is appeneded to the map
        /// </summary>
        /// <param name="mapObject">The map object</param>
        /// <param name="map">The map</param>
        /// <returns>The created component, null if the object has no script references</returns>
        public static ScriptComponent CreateScriptRefComponent(MapObject mapObject, Map map)
        {
            // Each referenced id is looked up in the map's own ScriptRefs first and in the global
            // templates second. The children of every found reference are merged into one
            // component.
            ScriptComponent sc = null;
            if (mapObject.ScriptRefs != null && mapObject.ScriptRefs.Length > 0)
            {
                sc = mapObject.AddComponent<ScriptComponent>();
                sc.Scripts = new XmlData();
                for (int z = 0; z < mapObject.ScriptRefs.Length; z++)
                {
                    XmlData xmlFoundRef = null;
                    for (int j = 0; j < map.ScriptRefs.Count; j++)
                    {
                        if (map.ScriptRefs[j].GetValue("Id") == mapObject.ScriptRefs[z])
                        {
                            xmlFoundRef = map.ScriptRefs[j];
                            break;
                        }
                    }
                    // Unknown ids are skipped. An object with no references gets no component, and
                    // null is returned.
                    if (xmlFoundRef == null)
                    {
                        xmlFoundRef = AppData.Templates.FindTemplate("ScriptRef", mapObject.ScriptRefs[z]);
                    }
                    if (xmlFoundRef != null)
                    {
                        sc.Scripts.Children.AddRange(xmlFoundRef.Children);
                    }
                }
            }

            return sc;
        }

        /// <summary>
        /// Create a single gameObject based on xml information, all
        /// objects are create refer to this function when possible
        /// </summary>
        /// <param name="data">The Xml Data Tree</param>
        /// <param name="map">The map reference</param>
        /// <param name="activeArea">The activeMap</param>
        /// <param name="regionContainer">Regions on the map for sub-rectangles</param>
        /// <param name="angle">The angle to rotate the created object</param>
        /// <param name="ovveridePosition">Make use of a custom position instead of the one found in the file</param>
        public static void CreateGameObjectFromXml(XmlData data, Map map, MapArea activeArea, MapRegion regionContainer, int angle, GridCell? ovveridePosition)
        {
            // A Counter node gets its own script from its first child and ends processing for that
            // node.
            if (data.Type == "Counter")
            {
                ScriptCounter counter = new ScriptCounter();
                AppData.Templates.SetTemplateValuesOnObject(counter, data);
                counter.Script = new ScriptComponent();

                if (data.Children.Count > 0)
                    counter.Script.Scripts = data.Children[0];

                map.Counters.Add(counter);
                return;
            }

            if (data.Type == "MapObject")
            {
                MapObject mapObject = new MapObject();

                mapObject.XmlData = data;

                // The node names its template through Id. Template values go first and the node's
                // own values override them. An unknown template drops the object.
                XmlData xmlData = AppData.Templates.FindTemplate("MapObject", data.GetValue("Id"));
                if (xmlData == null)
                    return;

                AppData.Templates.SetTemplateValuesOnObject(mapObject, xmlData);
                AppData.Templates.SetTemplateValuesOnObject(mapObject, data);

                // The script component is built before the position is final, and OnCreate is
                // raised only after the object is placed.
                ScriptComponent sc = CreateScriptRefComponent(mapObject, map);

                //Parse skills from racial abilities
                if (mapObject.RacialAbilities != null)
                {
                    // Racial abilities and skills become powers or items in the object's
                    // inventory.
                    for (int t = 0; t < mapObject.RacialAbilities.Length; t++)
                    {
                        ItemHolder holder = CreateHolderPower(mapObject.RacialAbilities[t], mapObject);
                        ScriptComponent sc2 = holder.Object.GetComponent<ScriptComponent>();
                    }
                }
                //Create skill power for this particular instance

                if (mapObject.SkillIds != null)
                {
                    for (int t = 0; t < mapObject.SkillIds.Length; t++)
                    {
                        ItemHolder holder = CreateHolderPower(mapObject.SkillIds[t], mapObject);
                        ScriptComponent sc2 = holder.Object.GetComponent<ScriptComponent>();
                    }
                }


                // Every name and value pair under each ScriptDynamicVariable child is added to the
                // object's variables.
                for (int j = 0; j < data.Children.Count; j++)
                {
                    if (data.Children[j].Type == "ScriptDynamicVariable")
                    {
                        if (mapObject.DynamicVariables == null)
                        {
                            mapObject.DynamicVariables = new List<ScriptDynamicVariable>();
                        }
                        for (int l = 0; l < data.Children[j].NameValues.Count; l++)
                        {
                            mapObject.DynamicVariables.Add(new ScriptDynamicVariable
                            {
                                Name = data.Children[j].NameValues[l].Name,
                                Value = data.Children[j].NameValues[l].Value
                            });
                        }
                    }
                }

                // An override position is used as given, with no rotation or region offset.
                if (ovveridePosition != null)
                {
                    mapObject.Position = ovveridePosition.Value;
                }
                else
                {
                    if (angle != 0)
                    {
                        // RotateCell is called once for each full 90 degrees of angle, inside the
                        // region's size, so 180 applies it twice. regionContainer must be set
                        // whenever angle is not 0.
                        for (int j = 0; j < angle; j += 90)
                        {
                            mapObject.Position = AppHelpers.RotateCell(
                                mapObject.Position.X, mapObject.Position.Y, 0, 0,
                                regionContainer.Size.X, regionContainer.Size.Y);
                        }
                    }
                    if (regionContainer != null)
                    {
                        // The region's position then moves the object from region coordinates to
                        // map coordinates.
                        mapObject.Position.X += regionContainer.Position.X;
                        mapObject.Position.Y += regionContainer.Position.Y;
                    }
                }

                mapObject.SetVisualPositionFromGridPosition();
                activeArea.MapObjects.Add(mapObject);
                mapObject.MapAreaRef = activeArea;
                // Tile lists exist only on areas that have already been sized. During CreateMap
                // they are filled later, in the second pass.
                if (activeArea.Tiles != null)
                {
                    for (int k = 0; k < mapObject.Size.Y; k++)
                    {
                        for (int j = 0; j < mapObject.Size.X; j++)
                        {
                            var list = activeArea.Tiles[AppHelpers.GetSingleMapRelativeIndex(
                                mapObject.Position + new GridCell(j, k), activeArea)];
                            list.Add(mapObject);
                        }
                    }
                }

                if (sc != null)
                {
                    // OnCreate runs with the object as activator once it is fully placed.
                    sc.ClearValues(mapObject, activeArea);
                    sc.RaiseEvent(AdvancedScriptEventId.OnCreate);
                }
            }
            else if (data.Type == "MapRegion")
            {
                // Regions are added to the current area.
                MapRegion mapRegion = new MapRegion();
                AppData.Templates.SetTemplateValuesOnObject(mapRegion, data);

                activeArea.Regions.Add(mapRegion);
            }
            else if (data.Type == "Area")
            {
                // An Area node starts a new area, and its children are built into it.
                MapArea newArea = new MapArea();
                AppData.Templates.SetTemplateValuesOnObject(newArea, data);

                map.Areas.Add(newArea);
                activeArea = newArea;
                for (int j = 0; j < data.Children.Count; j++)
                {
                    CreateGameObjectFromXml(data.Children[j], map, activeArea, regionContainer, angle);
                }
            }
            else if (data.Type == "Condition")
            {
                // Conditions and checks are collected here and linked in CreateMap's third pass.
                Condition condition = new Condition();
                AppData.Templates.SetTemplateValuesOnObject(condition, data);
                map.Conditions.Add(condition);
            }
            else if (data.Type == "ConditionCheck")
            {
                ConditionCheck conditionCheck = new ConditionCheck();
                AppData.Templates.SetTemplateValuesOnObject(conditionCheck, data);
                map.Checks.Add(conditionCheck);
                // Checks with child nodes get nested scripts built from the template.
                if (data.Children.Count > 0)
                {
                    conditionCheck.Scripts = AppData.Templates.CreateNestedScriptFromTemplate(data);
                }
            }
            else if (data.Type == "Quest")
            {
                Quest quest = new Quest();
                AppData.Templates.SetTemplateValuesOnObject(quest, data);
                map.Quests.Add(quest);
            }
            else
            {
                // Any other node type acts as a container, and its children are handled with the
                // same area, region and angle.
                for (int j = 0; j < data.Children.Count; j++)
                {
                    CreateGameObjectFromXml(data.Children[j], map, activeArea, regionContainer, angle);
                }
            }
        }

        /// <summary>
        /// Determines whether the target is valid alignment.
        /// </summary>
        /// <param name="caster">The caster.</param>
        /// <param name="target">The target.</param>
        /// <param name="alignment">The alignment.</param>
        private static bool IsMapObjectValidAlignment(MapObject caster, MapObject target, TargetAlignmentId[] alignment)
        {
            // Every listed alignment must hold. A null or empty list accepts any target.
            if (alignment != null)
            {
                for (int k = 0; k < alignment.Length; k++)
                {
                    if (alignment[k] == TargetAlignmentId.Enemies && !AreEnemies(caster, target))
                    {
                        return false;
                    }
                    if (alignment[k] == TargetAlignmentId.Allies && !AreFriends(caster, target))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the valid target from tile.
        /// </summary>
        /// <param name="caster">The caster.</param>
        /// <param name="position">The position.</param>
        /// <param name="mapArea">The game.</param>
        /// <param name="alignment">The alignment.</param>
        /// <param name="targetGroup">The target groups.</param>
        /// <param name="bestMatch">The best match.</param>
        public static bool GetValidTargetFromTile(MapObject caster, GridCell position, MapArea mapArea, TargetAlignmentId[] alignment, TargetGroupId[] targetGroup, out MapObject bestMatch)
        {
            // Objects are tried in tile order, and each one is tested against every requested
            // group. The first object matching any group wins.
            bestMatch = null;
            var list = TilesAt(position, mapArea);
            if (list == null)
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                // Hidden objects never match any group.
                if (!list[i].IsHidden)
                {
                    for (int j = 0; j < targetGroup.Length; j++)
                    {
                        // Self matches only the caster itself; the caster's Corpse and Character
                        // matches also need the alignment to hold.
                        if (targetGroup[j] == TargetGroupId.Self && list[i] == caster)
                        {
                            bestMatch = list[i];
                            return true;
                        }
                        if (targetGroup[j] == TargetGroupId.Corpse && list[i].Type == MapObjectType.Character &&
                            list[i].IsDead == true && IsMapObjectValidAlignment(caster, list[i], alignment))
                        {
                            bestMatch = list[i];
                            return true;
                        }
                        if (targetGroup[j] == TargetGroupId.Character && list[i].Type == MapObjectType.Character &&
                            list[i].IsDead == false && IsMapObjectValidAlignment(caster, list[i], alignment))
                        {
                            bestMatch = list[i];
                            return true;
                        }
                        if (targetGroup[j] == TargetGroupId.Door && list[i].Type == MapObjectType.Door)
                        {
                            bestMatch = list[i];
                            return true;
                        }
                        if (targetGroup[j] == TargetGroupId.EmptyFloor && list[i].Type == MapObjectType.Floor)
                        {
                            bestMatch = list[i];
                            return true;
                        }
                        // A trap matches only when it is visible and not disarmed.
                        if (targetGroup[j] == TargetGroupId.Trap && list[i].Type == MapObjectType.Trap
                            && list[i].IsHidden == false && list[i].IsDisarmed == false)
                        {
                            bestMatch = list[i];
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Given a cell, seek for a new cell close to this one, which this can be
        /// used to find empty tile around a position to drop some items from an object
        /// </summary>
        /// <param name="cell">The point.</param>
        /// <param name="map">The map.</param>
        /// <param name="newCell">The new cell.</param>
        /// <param name="maxDepth">The maximum search depth.</param>
        /// <param name="searchedTiles">The tiles already searched, necessary for recursion.</param>
        public static bool FindNearestEmptyPickupTile(GridCell cell, MapArea map, ref GridCell newCell, 
            int maxDepth, List<int> searchedTiles)
        {
            if (searchedTiles == null)
            {
                searchedTiles = new List<int>();
            }
            // The nine cells of the 3x3 block, centre included.
            List<GridCell> neightboors = new List<GridCell>();
            neightboors.Add(new GridCell(-1, -1) + cell);
            neightboors.Add(new GridCell(0, -1) + cell);
            neightboors.Add(new GridCell(1, -1) + cell);
            neightboors.Add(new GridCell(-1, 0) + cell);
            neightboors.Add(new GridCell(0, 0) + cell);
            neightboors.Add(new GridCell(1, 0) + cell);
            neightboors.Add(new GridCell(-1, 1) + cell);
            neightboors.Add(new GridCell(0, 1) + cell);
            neightboors.Add(new GridCell(1, 1) + cell);

            // The cells are shuffled by drawing random indexes without replacement.
            List<GridCell> sortedNeightboors = new List<GridCell>(neightboors.Count);
            for (int i = 0; i < sortedNeightboors.Capacity; i++)
            {
                int index = AppData.Session.Random.Next(0, neightboors.Count);
                sortedNeightboors.Add(neightboors[index]);
                neightboors.RemoveAt(index);
            }

            for (int i = 0; i < sortedNeightboors.Count; i++)
            {
                int  indexS = AppHelpers.GetSingleMapRelativeIndex(sortedNeightboors[i], map);
                if (!searchedTiles.Contains(indexS))
                {
                    searchedTiles.Add(indexS);
                    var list2 = TilesAt(cell, map);
                    if (list2 != null)
                    {
                        bool hasPickup = false;
                        bool blocked = false;
                        bool processFurther = false;
                        for (int j = 0; j < list2.Count; j++)
                        {
                            if (list2[j].Type == MapObjectType.Pickup)
                            {
                                hasPickup = true;
                            }
                            if (list2[j].Type == MapObjectType.Floor)
                            {
                                processFurther = true;
                            }
                            if (IsPathBlocker(list2[j]))
                            {
                                blocked = true;
                            }
                        }

                        if (!blocked && !hasPickup)
                        {
                            if (processFurther)
                            {
                                newCell = cell;
                                return true;
                            }
                        }

                        if (!blocked && FindNearestEmptyPickupTile(sortedNeightboors[i], map, ref newCell, maxDepth, searchedTiles))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Given a center point, set other cell around this
        /// </summary>
        /// <param name="cell">The point to reference from</param>
        /// <param name="map">The game map</param>
        /// <param name="result">The point around the given point</param>
        public static bool FindEmptyTileAroundPosition(GridCell cell, MapArea map, ref GridCell result)
        {
            // The square grows from 1 to 3. At each size the whole square from -k to k is scanned
            // again, inner cells included.
            var list = new List<GridCell>();

            for (int k = 1; k <= 3; k++)
            {
                list.Clear();
                for (int i = -k; i <= k; i++)
                {
                    for (int j = -k; j <= k; j++)
                    {
                        // Cells outside the area or not visible are skipped, so drops never land
                        // out of sight.
                        int indexS = AppHelpers.GetSingleMapRelativeIndex(new GridCell(j, i) + cell, map);
                        if (indexS < 0 || indexS >= map.TilesVisible.Length)
                            continue;

                        if (map.TilesVisible[indexS] == false)
                            continue;

                        var list2 = TilesAt(new GridCell(j, i) + cell, map);
                        if (list2 != null)
                        {
                            bool hasPickup = false;
                            bool blocked = false;
                            bool processFurther = false;

                            // Hidden objects are ignored. A qualifying cell has a floor, no pickup
                            // of either kind, and no path blocker.
                            for (int l = 0; l < list2.Count; l++)
                            {
                                if (list2[l].IsHidden)
                                    continue;

                                if (list2[l].Type == MapObjectType.Pickup)
                                {
                                    hasPickup = true;
                                }
                                if (list2[l].Type == MapObjectType.ActivatePickup)
                                {
                                    hasPickup = true;
                                }
                                if (list2[l].Type == MapObjectType.Floor)
                                {
                                    processFurther = true;
                                }
                                if (IsPathBlocker(list2[l]))
                                {
                                    blocked = true;
                                }
                            }

                            if (!blocked && !hasPickup)
                            {
                                if (processFurther)
                                {
                                    list.Add(new GridCell(j, i) + cell);
                                }
                            }
                        }
                    }
                }
                // A random qualifying cell is picked as soon as any square has one, so smaller
                // squares win. If no cell is free within 1 but two are free within 2, one of those
                // two is chosen.
                if (list.Count > 0)
                {
                    result = list[AppData.Session.Random.Next(0, list.Count)];
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Animate out the Monster Turn
        /// </summary>
        /// <param name="elapsedTime">The elapsed time</param>
        public static void AnimateOutMonstersTurn(float elapsedTime)
        {
            // Runs each frame while the enemy-turn border is visible.
            if (App.Singleton.MainPage.GameControl.EnemyTurnBorder.Visibility == System.Windows.Visibility.Visible)
            {
                // The lerp rises by 2.55 per unit of elapsedTime, so it reaches 1 after a total of
                // about 0.39.
                App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp += elapsedTime * 2.55f;
                if (App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp >= 1f)
                {
                    App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp = 1f;

                    // At 1 the monster phase ends: the state moves to
                    // RotateHourglassAndBeginNewTurn, and both enemy-turn panels collapse.
                    AppData.Session.Data.ActiveMapObject = null;
                    AppData.Session.State = InGameStateId.RotateHourglassAndBeginNewTurn;

                    App.Singleton.MainPage.GameControl.EnemyTurnBorder.Visibility = System.Windows.Visibility.Collapsed;
                    App.Singleton.MainPage.GameControl.EnemyTurnBackground.Visibility = System.Windows.Visibility.Collapsed;
                }

                // Opacity falls from 1 to 0 while the left margin moves through AppHelpers.Lerp
                // between 0 and 500.
                App.Singleton.MainPage.GameControl.EnemyTurnBorder.Opacity = 1f - App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp;
                App.Singleton.MainPage.GameControl.EnemyTurnBorder.Margin = new System.Windows.Controls.Thickness
                    (AppHelpers.Lerp(0, 500, App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp),
                    App.Singleton.MainPage.GameControl.EnemyTurnBorder.Margin.Top, 0, 0);
            }
        }



        /// <summary>
        /// After a dialoge in round has ended, find out who's up next
        /// </summary>
        public static void FindOutWhosPlayingNextAfterDialogue()
        {
            // The dialogue approval is cleared first.
            AppData.Session.Data.DialogueIsApproved = false;

            // The end of the game takes precedence over every other check.
            if (AppData.Session.Data.GameEnded)
            {
                AppData.Session.State = InGameStateId.VictoryScreen;
                return;
            }

            // When the party counter is used up or the turn hero has no moves,
            // CharacterHasMadeHisMove decides who goes next. It does nothing while that hero still
            // has actions.
            if (AppData.Session.Data.PartyMovesMadeThisTurn <= 0 ||
                AppData.Session.HeroTurnRef.MovesRemaining <= 0)
            {
                CharacterHasMadeHisMove(AppData.Session.HeroTurnRef);
            }

            // The camera centres on the turn hero unless the monster phase has just started.
            if (AppData.Session.State != InGameStateId.BeginMinions)
                App.Singleton.MainPage.GameControl.MapControl.CenterToObject(
                    AppData.Session.HeroTurnRef, Controls.CenterAnimationId.Default);

        }


        #region Equipment stuff

        /// <summary>
        /// Find an slot based on a slot and index
        /// </summary>
        /// <param name="items">Pass the Items list</param>
        /// <param name="slot">The desired slot</param>
        /// <param name="index">The index within the slot</param>
        public static ItemHolder FindItem(List<ItemHolder> items, EquipedSlot slot, int index)
        {
            // Returns the first holder in the given slot at the given index, or null.
            ItemHolder itemCursor = null;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Slot == slot && items[i].Index == index)
                {
                    itemCursor = items[i];
                    break;
                }
            }
            return itemCursor;
        }

        /// <summary>
        /// Generates a random item.
        /// </summary>
        /// <param name="item">The item to fill.</param>
        /// <param name="attributesTogether">How many attributes the item gets.</param>
        /// <param name="attributeLevel">The upper bound for the attribute values.</param>
        public static ItemComponent GenerateRandomItem(ItemComponent item, 
            int attributesTogether, int attributeLevel)
        {
            // Durability is drawn from 20 to 49, since Random.Next excludes its upper bound.
            var random = AppData.Session.Random;
            item.Durability = random.Next(20, 50);
            // The slot is drawn from the ItemSlot values 1 to 9.
            item.Slot = (ItemSlot)random.Next(1, 10);
            item.Name = ((ItemSlot)item.Slot).ToString();
            item.Id = "GenerateRandomItem";

            // The candidates are the first nine AttributeId values.
            List<AttributeId> availableAttributes = new List<AttributeId>();

            for (int i = 0; i < 9; i++)
            {
                availableAttributes.Add((AttributeId)i);
            }

            int totalLevel = 0;
            for (int l = 0; l < attributesTogether; l++)
            {
                // Each pick removes one candidate, so no attribute repeats. attributesTogether
                // must not be above nine.
                int choice = AppData.Session.Random.Next(0, availableAttributes.Count);
                AttributeId attId = availableAttributes[choice];
                availableAttributes.RemoveAt(choice);

                item.Attributes[(int)attId].Id = ValueModifierId.Additive;
                // Values are drawn from 1 up to attributeLevel - 1.
                item.Attributes[(int)attId].Value = AppData.Session.Random.Next(1, attributeLevel);

                totalLevel = item.Attributes[(int)attId].Value;
            }

            // With totalLevel 3 and two attributes, the gold is 100 + (100 * 3) * 2 = 700.
            item.Gold = 100 + (100 * totalLevel) * attributesTogether;
            item.Name = "Droped Item +" + totalLevel;

            return item;
        }

        #endregion


        #region Script Support


        /// <summary>
        /// Raises the event.
        /// </summary>
        /// <param name="eventId">The event id.</param>
        /// <param name="scriptOwner">The object owning the script.</param>
        /// <param name="activator">The activator.</param>
        public static void RaiseEvent(AdvancedScriptEventId eventId, GameObject scriptOwner, MapObject activator)
        {
            // Scripts never run in the editor.
            if (AppData.State == AppState.Editor)
                return;

            // The activator supplies the map area, so it must not be null when the owner has a
            // script.
            var sc = scriptOwner.GetComponent<ScriptComponent>();
            if (sc != null)
            {
                sc.ClearValues(activator, activator.MapAreaRef);
                sc.RaiseEvent(eventId);
            }
        }

        /// <summary>
        /// Search on the root scrip to get a specifics sub-script of the 
        /// specified type and event
        /// </summary>
        /// <param name="scripts">The root script.</param>
        /// <param name="eventId">The event id.</param>
        public static AdvancedScript FindScriptWithEventId(AdvancedScript[] scripts, AdvancedScriptEventId eventId)
        {

            // Compares each script's EventId text with the enum name, case-sensitively, and
            // returns the first match or null.
            string valueEvent = eventId.ToString();
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i].GetValue("EventId") == valueEvent)
                {
                    return scripts[i];
                }
            }

            return null;
        }

        #endregion



        /// <summary>
        /// Orthogonal offsets (0,-1), (-1,0), (1,0) and (0,1), shared by TraverseFind and
        /// TraverseVisibilityLoop. Their order decides which branch of a recursive search reaches a
        /// cell first.
        /// </summary>
        private static GridCell[] staticTraverseFindCells = new GridCell[] { 
            new GridCell(0, -1), new GridCell(-1, 0), new GridCell(1, 0), new GridCell(0, 1) 
        };
        /// <summary>
        /// Diagonal offsets, used only by TraverseVisibilityLoop to reveal corners without
        /// expanding through them.
        /// </summary>
        private static GridCell[] staticDiagonalCells = new GridCell[] {
            new GridCell(-1, -1), new GridCell(-1, 1), new GridCell(1, -1), new GridCell(1, 1)
        };

        /// <summary>
        /// Shared scratch list for KillCharacter; it is cleared at the start of each use.
        /// </summary>
        private static List<ItemHolder> HelperRemoveItemsInventory = new List<ItemHolder>();
        private static List<MapObject> TempChangeCharacterList = new List<MapObject>();
    }
}
