/*
 * Checks template data and map content against the game's static AppData, without the running game
 * fixture. Each test first calls StartSession, which loads five packaged XML files into one
 * TemplateMonster and starts a new session. That session has randoms seeded with 7 and one Team
 * per "Team" template. LoadAdventure runs an adventure's XML script, which must leave a Map on
 * AppData.Session. Reachable flood-fills walkable cells from a start tile. The generated-dungeon
 * test uses it to require that every open floor tile and a staircase can be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DarkQuestSilverlight;
using Microsoft.Xna.Framework;
using Xunit;

namespace DarkQuest.Tests
{
    // The tests share the game's static AppData, so they must not run in parallel.
    [Collection("AppData")]
    public class TemplateAndMapTests
    {
        /// <summary>
        /// Replaces AppData.Templates and AppData.Session on every call, so nothing carries over
        /// from an earlier test that shares the statics.
        /// </summary>
        static void StartSession()
        {
            TemplateMonster templates = new TemplateMonster();
            foreach (string file in new[] { "Data.xml", "DataPowers.xml", "DataItems.xml", "DataScripts.xml", "DataPowersExpansion.xml" })
            {
                using (Stream stream = TitleContainer.OpenStream(@"Content\" + file))
                {
                    templates.Load(stream);
                }
            }
            AppData.Templates = templates;

            AppData.Session = new GameSession();
            // Fixed seeds make the session's random rolls and the level generator repeat on every
            // run.
            AppData.Session.Random = new System.Random(7);
            AppData.Session.LevelGeneratorRandom = new System.Random(7);
            // Team templates get one Team each, in the order FindAllTypes returns them, with their
            // values copied onto it by SetTemplateValuesOnObject.
            List<XmlData> teamNodes = AppData.Templates.FindAllTypes("Team");
            AppData.Session.Teams = new Team[teamNodes.Count];
            for (int i = 0; i < teamNodes.Count; i++)
            {
                AppData.Session.Teams[i] = new Team();
                AppData.Templates.SetTemplateValuesOnObject(AppData.Session.Teams[i], teamNodes[i]);
            }
        }

        static Map LoadAdventure(string id)
        {
            XmlData adventure = AppHelpers.LoadXmlFromPackagedContents("Content/Adventures/" + id);
            Assert.NotNull(adventure);
            // Running the script is what builds the map; the method returns the Map the script
            // stored on AppData.Session.
            new XmlScriptingLanguage().Execute(adventure);
            Assert.NotNull(AppData.Session.Map);
            return AppData.Session.Map;
        }

        /// <summary>Cells reachable from start, walls blocking and doors counting as openable.</summary>
        static HashSet<GridCell> Reachable(MapArea area, GridCell start)
        {
            // The start counts as reachable even if it sits under a wall, and the queue starts
            // with just that cell.
            HashSet<GridCell> seen = new HashSet<GridCell> { start };
            Queue<GridCell> queue = new Queue<GridCell>(seen);
            GridCell[] steps = { new GridCell(1, 0), new GridCell(-1, 0), new GridCell(0, 1), new GridCell(0, -1) };
            while (queue.Count > 0)
            {
                GridCell cell = queue.Dequeue();
                foreach (GridCell step in steps)
                {
                    GridCell next = cell + step;
                    List<MapObject> objects = AppSupportFunctions.TilesAt(next, area);
                    // A neighbour is skipped if it has no tiles, has been seen already, or holds a
                    // wall or a path-blocking decoration. Other objects, such as doors, let the
                    // fill pass. For example, from (2,3) the step (1,0) tries (3,3).
                    if (objects == null || objects.Count == 0 || seen.Contains(next) ||
                        objects.Exists(o => o.Type == MapObjectType.Wall || (o.Type == MapObjectType.Decoration && o.IsPathBlocker)))
                    {
                        continue;
                    }
                    seen.Add(next);
                    queue.Enqueue(next);
                }
            }
            return seen;
        }

        [Fact]
        public void ElixirOfLifeIsABeltPowerThatHeals()
        {
            StartSession();
            // Although the elixir is not an ItemComponent template, CreateHolderPower must still
            // give a holder, and that holder goes to the belt.
            Assert.False(AppData.Templates.IsTemplateIdOfType("spellElixirLife", "ItemComponent"));

            MapObject hero = AppSupportFunctions.CreateHeroCharacter("Barbarian");
            ItemHolder holder = AppSupportFunctions.CreateHolderPower("spellElixirLife", hero);
            Assert.NotNull(holder);
            Assert.Equal(EquipedSlot.Belt, holder.Slot);
            SpecialPowerComponent power = holder.Object.GetComponent<SpecialPowerComponent>();
            // An instant cast lets CastSpell run with no target, so null is passed.
            Assert.Equal(SpellCastMethod.Instant, power.Cast);

            hero.Health = 1;
            Assert.True(AppSupportFunctions.CastSpell(hero, null, power, holder, false));
            // One cast must both heal (1 to 5) and remove the spent holder from the hero's items.
            Assert.Equal(5, hero.Health);
            Assert.DoesNotContain(holder, hero.Items);
        }

        [Fact]
        public void DemoAdventureHasAStartPerHeroAndReachableStairs()
        {
            StartSession();
            Map map = LoadAdventure("DemoAdventure.xml");
            MapArea area = map.Areas[0];

            Assert.NotEmpty(AppData.Session.HeroRefs);
            // The party size comes from the adventure's Characters Ids, split on commas and spaces
            // with empty entries dropped, so "A, B" gives two ids.
            string[] party = AppHelpers.LoadXmlFromPackagedContents("Content/Adventures/DemoAdventure.xml")
                .GetFirstChildType("Characters").GetValue("Ids").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            List<MapObject> starts = area.MapObjects.FindAll(o => o.Id == "StartLocation");
            // There must be at least one StartLocation for each hero in the party.
            Assert.True(starts.Count >= party.Length);
            MapObject stairs = area.MapObjects.Find(o => o.Type == MapObjectType.Stairs);
            Assert.NotNull(stairs);

            MapObject hero = AppData.Session.HeroRefs[0];
            // The first hero is put in the area and on each start in turn, since the pathfinder
            // takes the hero as well as the two positions.
            hero.MapAreaRef = area;
            foreach (MapObject start in starts)
            {
                hero.Position = start.Position;
                List<PathFinderNode> path;
                FunctionResultId result = AppSupportFunctions.FindAStarPathBetweenTiles(area, hero, start.Position, stairs.Position,
                    false, 1000, true, true, out path, false, true);
                Assert.Equal(FunctionResultId.Succesfull, result);
            }
        }

        [Fact]
        public void GeneratedDungeonHasEveryRoomReachableFromTheStart()
        {
            StartSession();
            // Seeds 1 to 5 each give the generator a new layout; LevelGeneratorRandom is reseeded
            // before each load so the script uses that seed.
            for (int seed = 1; seed <= 5; seed++)
            {
                AppData.Session.LevelGeneratorRandom = new System.Random(seed);
                Map map = LoadAdventure("DemoAdventure2.xml");
                MapArea area = map.Areas[0];

                MapObject start = area.MapObjects.Find(o => o.Id == "StartLocation");
                Assert.NotNull(start);
                HashSet<GridCell> reachable = Reachable(area, start.Position);

                Assert.Contains(area.MapObjects, o => o.Type == MapObjectType.Stairs && reachable.Contains(o.Position));
                // Every floor tile not shared with a wall or path blocker must lie inside the
                // flood fill, so no open room is cut off from the start.
                foreach (MapObject floor in area.MapObjects.FindAll(o => o.Type == MapObjectType.Floor))
                {
                    List<MapObject> onTile = AppSupportFunctions.TilesAt(floor.Position, area);
                    if (!onTile.Exists(o => o.Type == MapObjectType.Wall || (o.Type == MapObjectType.Decoration && o.IsPathBlocker)))
                    {
                        Assert.Contains(floor.Position, reachable);
                    }
                }
            }
        }
    }
}
