/*
 * Checks the game's A* path finder on small hand-drawn maps. The test takes no game fixture. It
 * loads the shipped templates, turns rows of '#' and '.' into a manual map's XML, and builds the
 * map with CreateMap. A walker at (1,1) then searches for (5,1). On one map a gap in the dividing
 * wall makes a detour possible. On the other the wall is solid, so no path exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DarkQuestSilverlight;
using Microsoft.Xna.Framework;
using Xunit;

namespace DarkQuest.Tests
{
    [Collection("AppData")]
    public class PathTests
    {
        // A manual map drawn with '#' walls and '.' floors, made by CreateMap from the shipped templates.
        private static MapArea CreateArea(params string[] rows)
        {
            // The templates are replaced and reloaded from the five content files on every call.
            AppData.Templates = new TemplateMonster();
            foreach (string file in new[] { "Data.xml", "DataPowers.xml", "DataItems.xml", "DataScripts.xml", "DataPowersExpansion.xml" })
                using (Stream stream = TitleContainer.OpenStream(@"Content\" + file))
                    AppData.Templates.Load(stream);

            StringBuilder xml = new StringBuilder("<Map MapGenerationAlgorithm=\"Manual\"><Area Id=\"Test\">");
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    xml.AppendFormat("<MapObject Id=\"{0}\" Position=\"{1},{2}\" />", rows[y][x] == '#' ? "DungeonWall" : "DungeonFloor", x, y);
            xml.Append("</Area></Map>");
            return AppSupportFunctions.CreateMap(AppHelpers.LoadXmlDataFromFileContents(new MemoryStream(Encoding.UTF8.GetBytes(xml.ToString())))).Areas[0];
        }

        private static FunctionResultId FindPath(MapArea area, out List<PathFinderNode> path)
        {
            MapObject walker = new MapObject();
            walker.Position = new GridCell(1, 1);
            walker.MapAreaRef = area;
            return AppSupportFunctions.FindAStarPathBetweenTiles(area, walker, walker.Position, new GridCell(5, 1), false, 1000, false, true, out path, false, false);
        }

        [Fact]
        public void ShortestPathGoesRoundTheWallAndNoneReachesAWalledInGoal()
        {
            // A wall at column 3 fills rows 1 and 2, leaving row 3 open as the only way across.
            MapArea area = CreateArea("#######", "#..#..#", "#..#..#", "#.....#", "#######");
            List<PathFinderNode> path;
            Assert.Equal(FunctionResultId.Succesfull, FindPath(area, out path));

            // Goal (5,1) back to start (1,1) in 8 single steps (4 across, 2 down to the gap and 2 up); straight through is 4.
            Assert.Equal(9, path.Count);
            // The path is listed from the goal back to the start.
            Assert.Equal((5, 1, 1, 1), (path[0].X, path[0].Y, path[8].X, path[8].Y));
            for (int i = 1; i < path.Count; i++)
                Assert.Equal(1, Math.Abs(path[i].X - path[i - 1].X) + Math.Abs(path[i].Y - path[i - 1].Y));

            // Here column 3 is wall in every inner row, so the goal is walled off. The search
            // fails and leaves the path null.
            area = CreateArea("#######", "#..#..#", "#..#..#", "#..#..#", "#######");
            Assert.Equal(FunctionResultId.PathBetweenPointsIsNotWalkable, FindPath(area, out path));
            Assert.Null(path);
        }
    }
}
