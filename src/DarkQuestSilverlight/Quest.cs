/*
 * Quest id and description with a counter; Steps defaults to 1.
 */
namespace DarkQuestSilverlight
{
    public class Quest
    {
        public string Id;
        public string Description;
        public int Counter;
        public int Steps = 1;
    }
}
