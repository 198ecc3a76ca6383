/*
 * Plain record of an adventure's id, story text and map names.
 */
namespace DarkQuestSilverlight
{
    public class Adventure
    {
        public string Id;
        public string Story;
        public string TownMap;
        public string DungeonMaps;
    }
}
