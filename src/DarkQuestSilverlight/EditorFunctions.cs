/*
 * Builds 3 by 3 tile rooms for a dungeon laid out as a grid of rooms. GenerateDungeonQuestRoom
 * fills two arrays the caller owns. baseTiles gets nine wall or floor names in row-major order: 0
 * to 2 are the top row, 3 to 5 the middle and 6 to 8 the bottom. specialTiles gets door names. The
 * choice depends on a random room type, the room's place in the grid and the grid size.
 * GenerateDungeonQuestMap sets up a base pattern and walks a 15 by 10 room grid, creating a
 * GridCell three cells apart for each room.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Security;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public static class EditorFunctions
    {

        /// <summary>
        /// Writes its result into the two arrays and returns nothing. baseTiles needs at least nine
        /// entries. specialTiles needs at least eight, since doors go to index 5 and 7. Every entry
        /// of specialTiles is nulled first, so doors from an earlier call never carry over, and
        /// room types without doors leave the whole array null.
        /// </summary>
        public static void GenerateDungeonQuestRoom(int roomX, int roomY, int totalRoomsX, int totalRoomsY, string[] baseTiles, string[] specialTiles)
        {
            // Clear the special tiles
            for (int x = 0; x < specialTiles.Length; x++)
            {
                specialTiles[x] = null;
            }
            
            // The eight branches below cover values 0 to 7. The draw happens even for the exit
            // room, which ignores it.
            int roomType = AppHelpers.Random.Next(0, 8);

            // Select special tiles based on the room type
            // Check for an exit room in the center
            if (roomX == totalRoomsX / 2)
            {
                if (roomY == totalRoomsY / 2 || roomY == totalRoomsY / 2 - 1)
                {
                    baseTiles[0] = "DungeonFloor";
                    baseTiles[1] = "DungeonFloor";
                    baseTiles[2] = "DungeonFloor";
                    baseTiles[3] = "DungeonFloor";
                    baseTiles[4] = "DungeonFloor";
                    baseTiles[5] = "DungeonFloor";
                    baseTiles[6] = "DungeonFloor";
                    baseTiles[7] = "DungeonFloor";
                    baseTiles[8] = "DungeonFloor";
                    return;
                }
            }

            // Build a complete room of tiles, based on seemingly random types
            if (roomType == 0)
            {
                // W F W
                // F F F
                // W F W
                baseTiles[0] = "DungeonWall";
                baseTiles[1] = "DungeonFloor";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonFloor";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonFloor";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonFloor";
                baseTiles[8] = "DungeonWall";
                // Set the top bits
                specialTiles[5] = "DoorVertical";
                specialTiles[7] = "Door";
            }
            else if (roomType == 1)
            {
                // W W W
                // F F F
                // W F W
                baseTiles[0] = "DungeonWall";
                baseTiles[1] = "DungeonWall";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonFloor";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonFloor";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonFloor";
                baseTiles[8] = "DungeonWall";
                // Set the top bits
                specialTiles[5] = "DoorVertical";
                specialTiles[7] = "Door";
            }
            else if (roomType == 2)
            {
                // W F W
                // F F F
                // W W W
                baseTiles[0] = "DungeonWall";
                baseTiles[1] = "DungeonFloor";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonFloor";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonFloor";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonWall";
                baseTiles[8] = "DungeonWall";
                // Set the top bits
                specialTiles[5] = "DoorVertical";
            }
            else if (roomType == 3)
            {
                // W F W
                // F F W
                // W F W
                baseTiles[0] = "DungeonWall";
                baseTiles[1] = "DungeonFloor";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonFloor";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonWall";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonFloor";
                baseTiles[8] = "DungeonWall";
                // Set the top bits
                specialTiles[7] = "Door";
            }
            else if (roomType == 4)
            {
                // W F W
                // W F F
                // W F W
                baseTiles[0] = "DungeonWall";
                baseTiles[1] = "DungeonFloor";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonWall";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonFloor";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonFloor";
                baseTiles[8] = "DungeonWall";
                // Set the top bits
                specialTiles[5] = "DoorVertical";
                specialTiles[7] = "Door";
            }
            else if (roomType == 5)
            {
                // W W W
                // F F F
                // W W W
                baseTiles[0] = "DungeonWall";
                baseTiles[1] = "DungeonWall";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonFloor";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonFloor";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonWall";
                baseTiles[8] = "DungeonWall";
                // Set the top bits
                specialTiles[5] = "DoorVertical";
            }
            else if (roomType == 6)
            {
                // W F W
                // W F W
                // W F W
                baseTiles[0] = "DungeonWall";
                baseTiles[1] = "DungeonFloor";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonWall";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonWall";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonFloor";
                baseTiles[8] = "DungeonWall";
                // Set the top bits
                specialTiles[7] = "Door";
            }
            else if (roomType == 7)
            {
                // W F W
                // F F W
                // W W W
                baseTiles[0] = "DungeonWall";
                // Type 7 opens only up and left, so it places no door.
                baseTiles[1] = "DungeonFloor";
                baseTiles[2] = "DungeonWall";
                baseTiles[3] = "DungeonFloor";
                baseTiles[4] = "DungeonFloor";
                baseTiles[5] = "DungeonWall";
                baseTiles[6] = "DungeonWall";
                baseTiles[7] = "DungeonWall";
                baseTiles[8] = "DungeonWall";
            }

            // Override anything on the edge with a wall
            if (roomX == 0)
            {
                // The grid's outer border is forced shut. The first column walls cell 3 and the
                // first row walls cell 1; a corner room such as (0, 0) gets both. Only baseTiles
                // changes here, so a door already written to specialTiles[5] or [7] stays set even
                // when its cell becomes wall.
                baseTiles[3] = "DungeonWall";
            }
            if (roomY == 0)
            {
                baseTiles[1] = "DungeonWall";
            }
            // The last column, totalRoomsX - 1, closes the right cell 5, and the last row,
            // totalRoomsY - 1, closes the bottom cell 7.
            if (roomX == totalRoomsX - 1)
            {
                baseTiles[5] = "DungeonWall";
            }
            if (roomY == totalRoomsY - 1)
            {
                baseTiles[7] = "DungeonWall";
            }
        }


        public static void GenerateDungeonQuestMap()
        {
            string[] baseTiles = new string[9];

            // Cross pattern: floor on the center and the four edge midpoints, wall in the four
            // corners, the same layout as room type 0.
            baseTiles[0] = "DungeonWall";
            baseTiles[1] = "DungeonFloor";
            baseTiles[2] = "DungeonWall";
            baseTiles[3] = "DungeonFloor";
            baseTiles[4] = "DungeonFloor";
            baseTiles[5] = "DungeonFloor";
            baseTiles[6] = "DungeonWall";
            baseTiles[7] = "DungeonFloor";
            baseTiles[8] = "DungeonWall";



            int width = 15;
            int height = 10;

            // Goes row by row over 10 rows of 15 rooms, 150 cells in all.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {                                        
                    // Each room spans three grid cells per axis, so room (2, 1) gets a GridCell at
                    // (6, 3).
                    GridCell tile = new GridCell(x * 3, y * 3);
                }
            }
        }
    }
}
