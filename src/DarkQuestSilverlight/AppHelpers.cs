/*
 * Static utilities shared across the game: small math helpers, one stopwatch for timing logs,
 * conversion between world cells, area-relative cells and flat tile indices, searches over an
 * area's map objects, and gold access that depends on the ruleset. Packaged XML is opened through
 * TitleContainer and parsed by LoadXmlDataFromFileContents into an XmlData tree.
 * SetVariableFromField turns attribute text into typed field values through the recursive
 * ConvertFromString. CreateXmlMapFromRandomGenerator builds an XmlData tree by hand: a Map element
 * holding one Area that contains the generated objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using AdventureEditor.RandomDungeonGenerators;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Shared helpers: math, map index look-ups, XML/content loading.
    /// Map indices are row-major over an area: (y - area.Y) * area.Width + (x - area.X).
    /// </summary>
    public static class AppHelpers
    {
        /// <summary>
        /// One shared instance, so every caller draws from the same sequence; System.Random is not
        /// thread-safe.
        /// </summary>
        public static System.Random Random = new System.Random();

        /// <summary>
        /// StartTimeLog and ReportTimeLog share this one stopwatch, so overlapping timings reset
        /// each other.
        /// </summary>
        static Stopwatch timeLog = new Stopwatch();

        public static float Lerp(float from, float to, float amount)
        {
            // Not clamped: an amount outside 0..1 extrapolates, e.g. Lerp(2, 6, 1.5) = 2 + 4 * 1.5
            // = 8.
            return from + (to - from) * amount;
        }

        public static void Clamp(ref double value, double min, double max)
        {
            // If min > max the result is always min, because Math.Max is applied last.
            value = Math.Max(min, Math.Min(max, value));
        }

        /// <summary>percent % of value</summary>
        public static int Percent(int value, int percent)
        {
            // Integer math multiplies first and then truncates toward zero: Percent(7, 50) = 350 /
            // 100 = 3. A large value * percent overflows before the division.
            return value * percent / 100;
        }

        public static void StartTimeLog()
        {
            // Restart zeroes the clock and starts it again, so ReportTimeLog measures from the
            // latest call.
            timeLog.Restart();
        }

        public static void ReportTimeLog(string text)
        {
            // Reads the running clock without stopping it, so several reports can follow one
            // start; the number is appended directly after text, with no space added.
            System.Diagnostics.Debug.WriteLine(text + timeLog.ElapsedMilliseconds + " ms");
        }

        #region Map look-ups

        public static GridCell GetRelativePosition(GridCell position, MapArea area)
        {
            // There is no bounds check here: a cell left of or above the area gives negative
            // coordinates.
            return new GridCell(position.X - area.X, position.Y - area.Y);
        }

        public static GridCell GetRelativePosition(MapObject mapObject)
        {
            return GetRelativePosition(mapObject.Position, mapObject.MapAreaRef);
        }

        /// <summary>Index into the area's tile arrays, -1 when the cell lies outside the area.</summary>
        public static int GetSingleMapRelativeIndex(GridCell position, MapArea area)
        {
            GridCell relative = GetRelativePosition(position, area);
            // The cell is rejected before indexing; otherwise, e.g., relative X = Width would wrap
            // onto the first tile of the next row.
            if (relative.X < 0 || relative.Y < 0 || relative.X >= area.Width || relative.Y >= area.Height)
            {
                return -1;
            }
            // Example: an area 10 wide at (5,5) and cell (7,8) give relative (2,3), so the index
            // is 3 * 10 + 2 = 32.
            return relative.Y * area.Width + relative.X;
        }

        public static int GetSingleMapRelativeIndex(MapObject mapObject)
        {
            return GetSingleMapRelativeIndex(mapObject.Position, mapObject.MapAreaRef);
        }

        public static bool IsMapIndexWithinBounds(int index, MapArea area)
        {
            // Checks only the range of the index, not the cell it came from; the -1 returned by
            // GetSingleMapRelativeIndex fails this test.
            return index >= 0 && index < area.Width * area.Height;
        }

        /// <summary>Rotates a cell 90 degrees clockwise inside the w x h rectangle at (ox, oy).</summary>
        public static GridCell RotateCell(int x, int y, int ox, int oy, int w, int h)
        {
            // The new x is ox + (h - 1 - dy) and the new y is oy + dx. With the origin at 0 and h
            // = 2, (0,0) becomes (1,0) and (2,1) becomes (0,2).
            return new GridCell(ox + (h - 1 - (y - oy)), oy + (x - ox));
        }

        public static List<MapObject> FindMapbojectsOnTile(MapArea area, int x, int y)
        {
            List<MapObject> list = new List<MapObject>();
            // A null area gives an empty list rather than throwing.
            if (area == null)
            {
                return list;
            }

            // With a tile cache the look-up is a single index. The returned list is new, so
            // callers can change it without changing the area's tile list.
            if (area.Tiles != null)
            {
                int index = GetSingleMapRelativeIndex(new GridCell(x, y), area);
                // A cell outside the area gives -1 and therefore an empty list.
                if (index >= 0)
                {
                    list.AddRange(area.Tiles[index]);
                }
                // Returns here even when the tile is empty; the scan below runs only when the area
                // has no tile cache.
                return list;
            }

            // The fallback scan tests each object's footprint, from Position inclusive to Position
            // + Size exclusive: an object at (4,4) with size (2,1) covers (4,4) and (5,4).
            for (int i = 0; i < area.MapObjects.Count; i++)
            {
                MapObject mapObject = area.MapObjects[i];
                if (x >= mapObject.Position.X && x < mapObject.Position.X + mapObject.Size.X &&
                    y >= mapObject.Position.Y && y < mapObject.Position.Y + mapObject.Size.Y)
                {
                    list.Add(mapObject);
                }
            }
            return list;
        }

        public static List<MapObject> FindMapbojectInTeamAndType(MapArea area, string team, MapObjectType type)
        {
            List<MapObject> list = new List<MapObject>();
            for (int i = 0; i < area.MapObjects.Count; i++)
            {
                // Both team and type must match exactly; team is compared as a case-sensitive
                // string.
                if (area.MapObjects[i].Team == team && area.MapObjects[i].Type == type)
                {
                    list.Add(area.MapObjects[i]);
                }
            }
            return list;
        }

        public static List<MapObject> FindAllTeamEnemiesInRange(MapArea area, string team, MapObject mapObject)
        {
            List<MapObject> list = new List<MapObject>();
            for (int i = 0; i < area.MapObjects.Count; i++)
            {
                MapObject other = area.MapObjects[i];
                // No distance test is made: every other Character in the area whose team is an
                // enemy is returned, and the given object is skipped by reference.
                if (other != mapObject && other.Type == MapObjectType.Character && AppSupportFunctions.AreEnemies(team, other.Team))
                {
                    list.Add(other);
                }
            }
            return list;
        }

        public static List<MapObject> FindAllTeamFriendsInRange(MapArea area, string team, MapObject mapObject)
        {
            List<MapObject> list = new List<MapObject>();
            for (int i = 0; i < area.MapObjects.Count; i++)
            {
                MapObject other = area.MapObjects[i];
                // Uses the same selection as the enemy search but with AreFriends; the given
                // object is excluded even though it belongs to the team.
                if (other != mapObject && other.Type == MapObjectType.Character && AppSupportFunctions.AreFriends(team, other.Team))
                {
                    list.Add(other);
                }
            }
            return list;
        }

        public static MapObject FindGlobalMapObjectWithName(Map map, string name)
        {
            if (map == null || name == null)
            {
                return null;
            }
            // Areas, then their objects, are searched in list order and the first exact name match
            // wins, so a duplicated name resolves to the earliest area.
            for (int i = 0; i < map.Areas.Count; i++)
            {
                for (int j = 0; j < map.Areas[i].MapObjects.Count; j++)
                {
                    if (map.Areas[i].MapObjects[j].Name == name)
                    {
                        return map.Areas[i].MapObjects[j];
                    }
                }
            }
            return null;
        }

        /// <summary>Grid cell under a screen point, given the map scroll offset and zoom scale.</summary>
        public static GridCell FindMapGridpointFromMouse(Microsoft.Xna.Framework.Vector2 mouse, Microsoft.Xna.Framework.Vector2 scrolling, Microsoft.Xna.Framework.Vector2 scale)
        {
            // Removes the scroll, then the zoom, then the cell size. Example with GridWidth 32:
            // mouse 330, scroll 10 and scale 2 give (320 / 2) / 32 = 5.
            float x = (mouse.X - scrolling.X) / scale.X / AppConstants.GridWidth;
            float y = (mouse.Y - scrolling.Y) / scale.Y / AppConstants.GridHeight;
            // Floor is used instead of a plain cast, so a point left of or above the origin lands
            // in cell -1 rather than 0.
            return new GridCell((int)Math.Floor(x), (int)Math.Floor(y));
        }

        public static int GetGoldFromHeroOrPary(MapObject mapObject)
        {
            // Under the Party gold rule all heroes share Session.PartyGold and the object's own
            // Gold is ignored; otherwise each hero keeps its own gold.
            if (AppData.Session.Ruleset.GoldRuleset == PartyGoldAdvacementId.Party)
            {
                return AppData.Session.PartyGold;
            }
            return mapObject.Gold;
        }

        public static void SetGoldFromHeroOrPary(MapObject mapObject, int gold)
        {
            // This test must match the one in GetGoldFromHeroOrPary, so that a read followed by a
            // write goes to the same store.
            if (AppData.Session.Ruleset.GoldRuleset == PartyGoldAdvacementId.Party)
            {
                AppData.Session.PartyGold = gold;
            }
            else
            {
                mapObject.Gold = gold;
            }
        }

        #endregion

        #region XML

        /// <summary>Opens packaged content (path relative to the executable, '/' or '\' separators); null when absent.</summary>
        static Stream OpenPackagedStream(string path)
        {
            try
            {
                // Backslashes are turned into '/', so either separator opens the same file.
                return TitleContainer.OpenStream(path.Replace('\\', '/'));
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            // Only a missing file or folder gives null; any other exception still propagates.
            return null;
        }

        public static XmlData LoadXmlFromPackagedContents(string path)
        {
            Stream stream = OpenPackagedStream(path);
            if (stream == null)
            {
                return null;
            }
            // The using block disposes the stream after parsing, also when parsing throws.
            using (stream)
            {
                return LoadXmlDataFromFileContents(stream);
            }
        }

        /// <summary>Hand-made maps live in Content/Maps/&lt;id&gt;.xml.</summary>
        public static XmlData LoadMapFromPackagedContents(string id)
        {
            return LoadXmlFromPackagedContents("Content/Maps/" + id + ".xml");
        }

        /// <summary>Parses an XML document into XmlData (Type = element name, NameValues = attributes).</summary>
        public static XmlData LoadXmlDataFromFileContents(Stream stream)
        {
            // Text nodes still reach the loop, but only Element and EndElement nodes are handled.
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreWhitespace = true;
            settings.IgnoreProcessingInstructions = true;

            // current is the open element that new nodes attach to; root stays null until the
            // first element is read.
            XmlData root = null;
            XmlData current = null;
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        XmlData node = new XmlData();
                        node.Type = reader.Name;
                        node.Parent = current;
                        // For the first element root is still null, so that element becomes its
                        // own Root.
                        node.Root = root ?? node;
                        // Attributes are added in document order. MoveToElement returns the reader
                        // to the element, so the IsEmptyElement test below refers to the element
                        // again.
                        if (reader.MoveToFirstAttribute())
                        {
                            do
                            {
                                node.NameValues.Add(new System.Windows.NameValuePair(reader.Name, reader.Value));
                            }
                            while (reader.MoveToNextAttribute());
                            reader.MoveToElement();
                        }

                        if (current != null)
                        {
                            current.Children.Add(node);
                        }
                        else
                        {
                            root = node;
                        }

                        // A self-closing element such as <Item/> produces no EndElement, so it
                        // must not become current; otherwise the next EndElement would step back
                        // to the wrong level.
                        if (!reader.IsEmptyElement)
                        {
                            current = node;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        // Steps back up one level; after the root's end tag current becomes null.
                        current = current.Parent;
                    }
                }
            }
            return root;
        }

        public static void FindAllXmlTypes(string type, XmlData root, List<XmlData> found)
        {
            // Depth-first pre-order that includes root itself, so found lists the matches in
            // document order. Results are appended to found, which is not cleared first.
            if (root.Type == type)
            {
                found.Add(root);
            }
            for (int i = 0; i < root.Children.Count; i++)
            {
                FindAllXmlTypes(type, root.Children[i], found);
            }
        }

        /// <summary>
        /// Sets a field from text, in the field's type: string, enum, bool, numbers, arrays and lists
        /// (comma separated), and any type with a constructor taking a string (GridCell, Vector2 "x,y").
        /// </summary>
        public static void SetVariableFromField(FieldInfo field, object target, string value)
        {
            field.SetValue(target, ConvertFromString(field.FieldType, value));
        }

        static object ConvertFromString(Type type, string value)
        {
            // Fields of type object receive the raw text without any conversion.
            if (type == typeof(string) || type == typeof(object))
            {
                return value;
            }
            if (type.IsEnum)
            {
                // Trimmed and case-insensitive; a comma-separated value also parses as combined
                // flags, e.g. "Fire, Ice".
                return Enum.Parse(type, value.Trim(), true);
            }
            if (type == typeof(bool))
            {
                // bool.Parse accepts only "True" or "False" in any letter case; "1" and "0" throw.
                return bool.Parse(value.Trim());
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                // The invariant culture makes "1.5" parse the same whatever the machine's locale.
                return Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
            }

            Type elementType = null;
            if (type.IsArray)
            {
                elementType = type.GetElementType();
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                elementType = type.GetGenericArguments()[0];
            }

            if (elementType != null)
            {
                // Commas split the elements, and empty or blank parts are skipped: "1, ,2," gives
                // two elements, 1 and 2.
                string[] parts = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i].Trim();
                    if (part.Length > 0)
                    {
                        // Each part goes through the same conversion, so an int[] field set from
                        // "3,4" becomes {3, 4}.
                        list.Add(ConvertFromString(elementType, part));
                    }
                }
                // Elements are collected in a List first because the count is known only after
                // blanks are dropped; the List is then copied into an exactly sized array.
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, list.Count);
                    list.CopyTo(array, 0);
                    return array;
                }
                return list;
            }

            // Any other type needs a public constructor that takes one string, e.g.
            // GridCell("3,4"); without one, Activator throws MissingMethodException.
            return Activator.CreateInstance(type, value);
        }

        #endregion

        /// <summary>
        /// Runs DungeonGeneratorLinkedRooms until it succeeds and wraps its map objects in the
        /// single start &lt;Area&gt; of a hand-made style map (MapGenerationAlgorithm Manual).
        /// </summary>
        public static XmlData CreateXmlMapFromRandomGenerator(System.Random random, RandomGeneratorSettings settings)
        {
            DungeonGeneratorLinkedRooms generator = new DungeonGeneratorLinkedRooms(random, settings);
            int attempts = 0;
            // The build is retried on the same generator instance; the 1000th failure throws
            // instead of looping forever.
            while (!generator.BuildRandomDungeon())
            {
                if (++attempts >= 1000)
                {
                    throw new InvalidOperationException("The dungeon generator failed with these settings");
                }
            }

            XmlData objects = generator.ConvertToXmlDungeon();

            XmlData map = new XmlData();
            map.Type = "Map";
            // The Root and Parent links are set by hand to match those LoadXmlDataFromFileContents
            // sets when it reads a file.
            map.Root = map;
            map.NameValues.Add(new System.Windows.NameValuePair("MapGenerationAlgorithm", "Manual"));

            XmlData area = new XmlData();
            area.Type = "Area";
            area.Parent = map;
            area.Root = map;
            area.NameValues.Add(new System.Windows.NameValuePair("Id", "GeneratedArea"));
            map.Children.Add(area);

            // The children are moved, not copied: each is re-parented to area and re-rooted to
            // map, while the Children list of objects still references them.
            for (int i = 0; i < objects.Children.Count; i++)
            {
                objects.Children[i].Parent = area;
                objects.Children[i].Root = map;
                area.Children.Add(objects.Children[i]);
            }
            return map;
        }
    }
}
