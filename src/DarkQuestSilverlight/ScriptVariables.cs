/*
 * Named script variable holding an id, name and string value.
 */
namespace DarkQuestSilverlight
{
    public class ScriptVariable
    {
        public string Id;
        public string Name;
        public string Value;
    }
}
