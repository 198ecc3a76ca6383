/*
 * A named team with an index and string arrays of enemy and ally names.
 */
namespace DarkQuestSilverlight
{
    public class Team
    {
        public string Name;
        public int TeamIndex;
        public string[] Enemies;
        public string[] Allies;
    }
}
