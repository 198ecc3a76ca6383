/*
 * Builds a grid-based random dungeon by placing and querying typed tile objects; derived
 * generators supply the actual layout through BuildRandomDungeon. Every placed tile is kept twice:
 * once in a flat list, and once under each grid cell its footprint covers. SetTilesAt adds tiles
 * to both collections and ClearTilesAt removes them from both, so the two stay in step. The
 * HasTileTypeAt overloads read only the per-cell dictionary, and the placement tests (doors,
 * corners, corridor openings) are built from them. Random decisions go through IsRandomChance and
 * RandomRange, which share one Random instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Windows.Controls;
using System.Windows;
using DarkQuestSilverlight;

namespace AdventureEditor.RandomDungeonGenerators
{
    public abstract class RandomDungeonGeneratorBase
    {
        /// <summary>
        /// Holds every placed tile exactly once, addressed by its origin cell, whatever its
        /// footprint size.
        /// </summary>
        public List<RandomDungeonTileObject> SingleTiles = new List<RandomDungeonTileObject>();

        /// <summary>
        /// Maps each grid cell to every tile whose footprint covers it; a cell can hold several
        /// tiles at once, such as floor plus debris. Lists emptied by ClearTilesAt stay in the
        /// dictionary as empty lists.
        /// </summary>
        public Dictionary<GridCell, List<RandomDungeonTileObject>> TilesPerCell = new Dictionary<GridCell, List<RandomDungeonTileObject>>();

        public int Width;
        public int Height;

        public RandomGeneratorSettings Settings;

        /// <summary>
        /// Single source for IsRandomChance and RandomRange, so their results depend only on the
        /// Random instance passed to the constructor.
        /// </summary>
        private Random Randomizer;
        public RandomDungeonGeneratorBase(Random randomizer, RandomGeneratorSettings settings)
        {
            Randomizer = randomizer;
            Settings = settings;
        }

        /// <summary>
        /// Numbers generated tile names; SetTilesAt uses the current value and then increments it.
        /// </summary>
        uint MapMapobjectCounter;

        public virtual bool BuildRandomDungeon()
        {
            // Restarts tile naming so the next tile placed by SetTilesAt is named Mapobject_1.
            MapMapobjectCounter = 1;
            
            return true;
        }

        protected bool IsRandomChance(int chance)
        {
            // Random.Next excludes its upper bound, so the draw is 1 to 100. For chance 30, the
            // results 1 to 30 succeed, giving 30%; chance 0 or less never succeeds and 100 or more
            // always does.
            int result = Randomizer.Next(1, 101);
            if (result <= chance)
                return true;

            return false;
        }

        public int RandomRange(int min, int max)
        {
            // Adds one so that max is inclusive: RandomRange(2, 5) can return 2, 3, 4 or 5.
            return Randomizer.Next(min, max + 1);
        }

        protected void ClearTilesAt(int x, int y, int width, int height)
        {
            // A negative width or height walks left or up from (x, y): width -3 at x = 10 covers
            // columns 10, 9 and 8.
            int heightDirection = 1;
            if (height < 0)
                heightDirection = -1;

            int widthDirection = 1;
            if (width < 0)
                widthDirection = -1;

            // Tiles are collected first and removed afterwards, so the lists being scanned are not
            // changed during the scan.
            List<RandomDungeonTileObject> objectsToDelete = new List<RandomDungeonTileObject>();


            for (int j = 0; j < Math.Abs(height); j++)
            {

                for (int i = 0; i < Math.Abs(width); i++)
                {
                    // first clear references in the flat collection
                    for (int n = 0; n < this.SingleTiles.Count; n++)
                    {
                        // Matches tiles by origin only; multi-cell tiles whose origin lies outside
                        // the area are caught by the per-cell pass below.
                        if (this.SingleTiles[n].X == (widthDirection * i) + x &&
                            this.SingleTiles[n].Y == (heightDirection * j) + y)
                        {
                            objectsToDelete.Add(this.SingleTiles[n]);
                        }
                    }

                    // now clear reference in the hashtable
                    GridCell cell = new GridCell((widthDirection * i) + x, (heightDirection * j) + y);
                    List<RandomDungeonTileObject> tilesPerCell = null;
                    if (TilesPerCell.TryGetValue(cell, out tilesPerCell))
                    {
                        for (int n = 0; n < tilesPerCell.Count; n++)
                        {
                            // A tile can cover several cleared cells, so duplicates are skipped
                            // here.
                            if (!objectsToDelete.Contains(tilesPerCell[n]))
                                objectsToDelete.Add(tilesPerCell[n]);
                        }
                    }
                }
            }

            for (int n = 0; n < objectsToDelete.Count; n++)
            {
                RandomDungeonTileObject tile = objectsToDelete[n];
                this.SingleTiles.Remove(tile);
                // Removes the tile from every cell of its footprint, including cells outside the
                // cleared area, so no cell keeps a reference to a tile that is gone from
                // SingleTiles.
                for (int b = 0; b < tile.Height; b++)
                {
                    for (int a = 0; a < tile.Width; a++)
                    {
                        List<RandomDungeonTileObject> cellTiles = null;
                        if (TilesPerCell.TryGetValue(new GridCell(tile.X + a, tile.Y + b), out cellTiles))
                            cellTiles.Remove(tile);
                    }
                }
            }

        }

        /// <summary>
        /// True only when the cell holds at least one plain DungeonFloor and nothing else except
        /// Debris. A floor with another specific id counts as something else, and a cell with no
        /// entry gives false.
        /// </summary>
        protected bool HasEmptyFloorAt(int x, int y)
        {
            int CountSomethingButNotEmptyFloor = 0;
            int CountEmptyFloor = 0;

            List<RandomDungeonTileObject> tilesPerCell = null;
            if (TilesPerCell.TryGetValue(new GridCell(x, y), out tilesPerCell))
            {
                for (int n = 0; n < tilesPerCell.Count; n++)
                {
                    if (tilesPerCell[n].Id == RandomFamilyTileId.Floor && tilesPerCell[n].SpecificId == RandomSpecificTileId.DungeonFloor)
                        CountEmptyFloor++;
                    else if( tilesPerCell[n].Id != RandomFamilyTileId.Debris)
                        CountSomethingButNotEmptyFloor++;
                }
            }
            if (CountEmptyFloor > 0 && CountSomethingButNotEmptyFloor == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Requires both the family and the specific id to match on one tile in the cell.
        /// </summary>
        protected bool HasTileTypeAt(int x, int y, RandomFamilyTileId id, RandomSpecificTileId specificId)
        {
            List<RandomDungeonTileObject> tilesPerCell = null;
            if(TilesPerCell.TryGetValue(new GridCell(x, y), out tilesPerCell))
            {
                for (int n = 0; n < tilesPerCell.Count; n++)
                {
                    if (tilesPerCell[n].Id == id && tilesPerCell[n].SpecificId == specificId)
                        return true;
                }
            }

	        return false;
        }


        protected bool HasTileTypeAt(int x, int y, RandomFamilyTileId id)
        {
            List<RandomDungeonTileObject> tilesPerCell = null;
            if (TilesPerCell.TryGetValue(new GridCell(x, y), out tilesPerCell))
            {
                for (int n = 0; n < tilesPerCell.Count; n++)
                {
                    if (tilesPerCell[n].Id == id)
                        return true;
                }
            }

            // Void is also true when the cell has no entry or only an empty list, as ClearTilesAt
            // leaves behind. Without this, cleared cells would not count as Void.
            if (id == RandomFamilyTileId.Void)
            {
                if (tilesPerCell == null || tilesPerCell.Count == 0)
                    return true;
            }

            return false;
        }



        /// <summary>
        /// Scans width by height cells from (x, y) toward positive x and y, and stops at the first
        /// match of the family id.
        /// </summary>
        protected bool HasObjectInArea(int x, int y, int width, int height, RandomFamilyTileId id)
        {
	        for(int j = 0; j < height; j++) 
            {
		        for(int i = 0; i < width; i++) 
                {
			        if(HasTileTypeAt(x + i, y + j, id))
				        return true;
		        }
	        }
	        return false;
        }
        /// <summary>
        /// Scans the width by height area from (x, y) the same way, stopping at the first cell that
        /// holds the family id.
        /// </summary>
        protected bool HasObjectInAreaWithWidthAndHeight(int x, int y, int width, int height, int objectWidth, int objectHeight, RandomFamilyTileId id)
        {
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    if (HasTileTypeAt(x + i, y + j, id))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the full 3x3 block, including the cell itself. Each cell must hold a Wall or
        /// count as Void, where an empty cell also counts as Void.
        /// </summary>
        protected bool IsSuroundedByWallOrVoid(int x, int y)
        {
	        for(int j = -1; j <= 1; j++) 
            {
		        for(int i = -1; i <= 1; i++) 
                {
			        if (!HasTileTypeAt(x + i, y + j, RandomFamilyTileId.Wall) && !HasTileTypeAt(x + i, y + j, RandomFamilyTileId.Void))
				        return false;
		        }
	        }
	        return true;
        }


        /// <summary>
        /// A door needs a wall cell with no other door in the surrounding 3x3 block.
        /// </summary>
        protected bool IsValidPositionForDoor(int x, int y)
        {
	        if(!HasTileTypeAt(x, y, RandomFamilyTileId.Wall))
		        return false;

	        if(HasObjectInArea(x -1, y -1, 3, 3, RandomFamilyTileId.Door))
		        return false;

	        // A wall running horizontally is tested first. Cells two steps along the wall must not
	        // be floor or door, which keeps the door from sitting at the very end of a wall
	        // segment. The vertical case is only tried when the horizontal one fails.
	        if(HasTileTypeAt(x + 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x - 1, y, RandomFamilyTileId.Wall)) 
            {
		        if(HasTileTypeAt(x + 2, y, RandomFamilyTileId.Floor))
			        return false;

		        if(HasTileTypeAt(x - 2, y, RandomFamilyTileId.Floor))
			        return false;

		        if(HasTileTypeAt(x + 2, y, RandomFamilyTileId.Door))
			        return false;

		        if(HasTileTypeAt(x - 2, y, RandomFamilyTileId.Door))
			        return false;

	        }
	        else if(HasTileTypeAt(x, y + 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x, y - 1, RandomFamilyTileId.Wall)) 
            {
		        if(HasTileTypeAt(x, y + 2, RandomFamilyTileId.Floor))
			        return false;

		        if(HasTileTypeAt(x, y - 2, RandomFamilyTileId.Floor))
			        return false;


		        if(HasTileTypeAt(x, y + 2, RandomFamilyTileId.Door))
			        return false;

		        if(HasTileTypeAt(x, y - 2, RandomFamilyTileId.Door))
			        return false;
	        }
            else
                return false;


	        // The door must also open onto at least one orthogonal neighbour that is a plain empty
	        // floor.
	        if(HasEmptyFloorAt(x + 1, y) || HasEmptyFloorAt(x - 1, y) || HasEmptyFloorAt(x, y + 1) || HasEmptyFloorAt(x, y - 1))
		        return true;

	        return false;
        }

        /// <summary>
        /// Applies to floor cells only. It is true when two orthogonal neighbours and the diagonal
        /// between them are all walls; the four checks cover the (-1,-1), (+1,-1), (+1,+1) and
        /// (-1,+1) quadrants in that order.
        /// </summary>
        protected bool IsInCorner(int x, int y)
        {
	        if(HasTileTypeAt(x, y, RandomFamilyTileId.Floor))
            {
		        if (HasTileTypeAt(x - 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x - 1, y - 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y - 1, RandomFamilyTileId.Wall))
			        return true;

		        if (HasTileTypeAt(x + 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x + 1, y - 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y - 1, RandomFamilyTileId.Wall))
			        return true;

		        if (HasTileTypeAt(x + 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x + 1, y + 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y + 1, RandomFamilyTileId.Wall))
			        return true;

		        if (HasTileTypeAt(x - 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x - 1, y + 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y + 1, RandomFamilyTileId.Wall))
			        return true;
	        }

	        return false;
        }

        /// <summary>
        /// Uses the same four wall quadrants as IsInCorner but does not require the cell itself to
        /// be floor. Each quadrant also requires the three cells on the opposite diagonal side to
        /// be plain empty floor, so nothing else in the corner blocks it.
        /// </summary>
        protected bool IsInCornerAndSurroundedByEmptyFloors(int x, int y)
        {
	        if (HasTileTypeAt(x - 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x - 1, y - 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y - 1, RandomFamilyTileId.Wall))
            {
		        if(HasEmptyFloorAt(x, y + 1) && HasEmptyFloorAt(x + 1, y + 1) && HasEmptyFloorAt(x + 1, y))
			        return true;
	        }

	        if (HasTileTypeAt(x + 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x + 1, y - 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y - 1, RandomFamilyTileId.Wall))
            {
		        if(HasEmptyFloorAt(x - 1, y) && HasEmptyFloorAt(x - 1, y + 1) && HasEmptyFloorAt(x, y + 1))
			        return true;
	        }

	        if (HasTileTypeAt(x + 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x + 1, y + 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y + 1, RandomFamilyTileId.Wall))
            {
		        if(HasEmptyFloorAt(x - 1, y) && HasEmptyFloorAt(x - 1, y - 1) && HasEmptyFloorAt(x, y - 1))
			        return true;
	        }

	        if (HasTileTypeAt(x - 1, y, RandomFamilyTileId.Wall) && HasTileTypeAt(x - 1, y + 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x , y + 1, RandomFamilyTileId.Wall))
            {
		        if(HasEmptyFloorAt(x + 1, y) && HasEmptyFloorAt(x + 1, y - 1) && HasEmptyFloorAt(x, y - 1))
			        return true;
	        }
	        return false;
        }

        /// <summary>
        /// Looks for openings in the area: a floor cell pinched between walls on both sides along
        /// one axis (a one-wide passage), or two floors in a row or column bounded by walls at both
        /// ends (a two-wide passage).
        /// </summary>
        protected bool HasCorridorEntryExitInArea(int x, int y, int width, int height)
        {
	        for(int j = 0; j < height; j++) 
            {
		        for(int i = 0; i < width; i++) 
                {
			        if(HasTileTypeAt(x + i, y + j, RandomFamilyTileId.Floor)) 
                    {
				        if(
					        (HasTileTypeAt(x + i + 1, y + j , RandomFamilyTileId.Wall) && HasTileTypeAt(x + i - 1, y + j, RandomFamilyTileId.Wall))
					        || (HasTileTypeAt(x + i, y + j + 1, RandomFamilyTileId.Wall) && HasTileTypeAt(x + i, y + j - 1, RandomFamilyTileId.Wall))
				        ) 
                        {
					        return true;
				        }
			        }

			        // Example of the two-wide horizontal case: wall at x+i-1, floor at x+i and
			        // x+i+1, wall at x+i+2.
			        if(HasTileTypeAt(x + i, y + j, RandomFamilyTileId.Floor) && HasTileTypeAt(x + i + 1, y + j, RandomFamilyTileId.Floor)
				        && HasTileTypeAt(x + i + 2, y + j, RandomFamilyTileId.Wall) && HasTileTypeAt(x + i - 1, y + j, RandomFamilyTileId.Wall)) 
            {
				        return true;
			        }

			        if(HasTileTypeAt(x + i, y + j, RandomFamilyTileId.Floor) && HasTileTypeAt(x + i, y + j + 1, RandomFamilyTileId.Floor)
				        && HasTileTypeAt(x + i, y + j + 2, RandomFamilyTileId.Wall) && HasTileTypeAt(x + i, y + j - 1, RandomFamilyTileId.Wall)) 
            {
				        return true;
			        }





		        }
	        }
	        return false;
        }

        /// <summary>
        /// Unlike the single-id overload, these give no Void result for empty or missing cells;
        /// only an explicit tile of one of the listed families matches.
        /// </summary>
        protected bool HasTileTypeAt(int x, int y, RandomFamilyTileId id, RandomFamilyTileId id2)
        {
            List<RandomDungeonTileObject> tilesPerCell = null;
            if (TilesPerCell.TryGetValue(new GridCell(x, y), out tilesPerCell))
            {
                for (int n = 0; n < tilesPerCell.Count; n++)
                {
                    if (tilesPerCell[n].Id == id || tilesPerCell[n].Id == id2)
                        return true;
                }
            }
            return false;
        }
        protected bool HasTileTypeAt(int x, int y, RandomFamilyTileId id, RandomFamilyTileId id2, RandomFamilyTileId id3)
        {
            List<RandomDungeonTileObject> tilesPerCell = null;
            if (TilesPerCell.TryGetValue(new GridCell(x, y), out tilesPerCell))
            {
                for (int n = 0; n < tilesPerCell.Count; n++)
                {
                    if (tilesPerCell[n].Id == id || tilesPerCell[n].Id == id2 || tilesPerCell[n].Id ==id3)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The shorter overloads forward here or to the full version, filling in no specific id,
        /// Unknown direction, a null connection point and, where not given, a 1x1 footprint.
        /// </summary>
        protected void SetTilesAt(int x, int y, int repeatWidth, int repeatHeight, int objectWidth, int objectHeight, RandomFamilyTileId id, bool outLineOnly)
        {
            SetTilesAt(x, y, repeatWidth, repeatHeight, objectWidth, objectHeight, id, RandomSpecificTileId.None, DungeonGeneratorDirectionId.Unknown, outLineOnly, null);
        }
        protected void SetTilesAt(int x, int y, int repeatWidth, int repeatHeight, int objectWidth, int objectHeight, RandomFamilyTileId id, RandomSpecificTileId specificTileId, DungeonGeneratorDirectionId roomDirection, bool outLineOnly)
        {
            SetTilesAt(x, y, repeatWidth, repeatHeight, objectWidth, objectHeight, id, specificTileId, roomDirection, outLineOnly, null);
        }


        /// <summary>
        /// Places one tile per grid position of a repeatWidth by repeatHeight block. Each tile has
        /// its own objectWidth by objectHeight footprint, and placing adds to whatever a cell
        /// already holds rather than replacing it.
        /// </summary>
        protected void SetTilesAt(int x, int y, int repeatWidth, int repeatHeight, int objectWidth, int objectHeight, RandomFamilyTileId id, RandomSpecificTileId specificTileId, DungeonGeneratorDirectionId roomDirection, bool outLineOnly, RandomDungeonLinkedRoomConnectionPoint connectionPoint)
        {
            int heightDirection = 1;
            if (repeatHeight < 0)
                heightDirection = -1;

            int widthDirection = 1;
            if (repeatWidth < 0)
                widthDirection = -1;


            // this is the top loop
            for (int j = 0; j < Math.Abs(repeatHeight); j++)
            {

                for (int i = 0; i < Math.Abs(repeatWidth); i++)
                {
                    // With outLineOnly, only the border positions are placed. A 4 by 3 outline
                    // gives 4*3 - 2*1 = 10 tiles; a block one position wide or tall is filled
                    // completely.
                    if (!outLineOnly || (i == 0 || j == 0 || i == Math.Abs(repeatWidth) - 1 || j == Math.Abs(repeatHeight) - 1))
                    {

                        RandomDungeonTileObject tile = new RandomDungeonTileObject(id, (widthDirection * i) + x, (heightDirection * j) + y);
                        tile.Width = objectWidth;
                        tile.Height = objectHeight;
                        tile.RoomDirection = roomDirection;
                        tile.SpecificId = specificTileId;
                        tile.ConnectionPoint = connectionPoint;
                        tile.Name = "Mapobject_" + MapMapobjectCounter.ToString();
                        MapMapobjectCounter++;

                        SingleTiles.Add(tile);


                        // The footprint always extends toward positive x and y from the tile
                        // origin, even when the repeat direction is negative.
                        for (int n = 0; n < objectHeight; n++)
                        {
                            for (int m = 0; m < objectWidth; m++)
                            {

                                List<RandomDungeonTileObject> tilesPerCell = null;
                                // Each cell's list is created the first time any tile covers that
                                // cell.
                                if (!TilesPerCell.TryGetValue(new GridCell(tile.X + m, tile.Y + n), out tilesPerCell))
                                {
                                    tilesPerCell = new List<RandomDungeonTileObject>();
                                    TilesPerCell.Add(new GridCell(tile.X + m, tile.Y + n), tilesPerCell);
                                }
                                tilesPerCell.Add(tile);
                            }
                        }
                    }

                }
            }
        }

        protected void SetTilesAt(int x, int y, int repeatWidth, int repeatHeight, RandomFamilyTileId id, DungeonGeneratorDirectionId roomDirection, bool outLineOnly)
        {
            SetTilesAt(x, y, repeatWidth, repeatHeight, 1, 1, id, RandomSpecificTileId.None, roomDirection, outLineOnly, null);
        }

        protected void SetTilesAt(int x, int y, int repeatWidth, int repeatHeight, RandomFamilyTileId id, bool outLineOnly)
        {
            SetTilesAt(x, y, repeatWidth, repeatHeight, 1, 1, id, RandomSpecificTileId.None, DungeonGeneratorDirectionId.Unknown, outLineOnly, null);
        }

        protected void SetTilesAt(int x, int y, int repeatWidth, int repeatHeight, RandomFamilyTileId id, RandomSpecificTileId specificId, bool outLineOnly)
        {
            SetTilesAt(x, y, repeatWidth, repeatHeight, 1, 1, id, specificId, DungeonGeneratorDirectionId.Unknown, outLineOnly, null);
        }

    }
}
