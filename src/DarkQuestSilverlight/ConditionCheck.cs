/*
 * Groups condition names and values with resolved Condition references and the scripts it owns,
 * which the IScripts property returns.
 */
namespace DarkQuestSilverlight
{
    public class ConditionCheck : IScripts
    {
        public string Name;
        public string[] ConditionNames;
        public string[] ConditionValues;
        public Condition[] ConditionRefs;
        public AdvancedScript[] Scripts;

        public AdvancedScript[] IScripts
        {
            get
            {
                return Scripts;
            }
        }
    }
}
