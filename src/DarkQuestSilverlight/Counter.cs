/*
 * ScriptCounter pairs a counter id and integer value with a script.
 */
namespace DarkQuestSilverlight
{
    public class ScriptCounter
    {
        public string Id;
        public int Value;
        public ScriptComponent Script;
    }
}
