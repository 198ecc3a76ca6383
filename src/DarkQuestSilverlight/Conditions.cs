/*
 * A condition's id, name, set state, value and its ConditionCheck watchers.
 */
using System.Collections.Generic;

namespace DarkQuestSilverlight
{
    public class Condition
    {
        public ConditionId Id;
        public string Name;
        public bool IsSet;
        public string Value;
        public List<ConditionCheck> Watchers;
    }
}
