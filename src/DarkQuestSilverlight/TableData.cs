/*
 * Pairs a table id with a ScriptComponent reference.
 */
namespace DarkQuestSilverlight
{
    public class TableData
    {
        public string Id;
        public ScriptComponent Script;
    }
}
