/*
 * Ties a ValueModifier to an attribute and to an owner given as a uint, the same type as
 * GameObject.InstanceId.
 */
using XNAClient;

namespace DarkQuestSilverlight
{
    public struct StatisticModifier
    {
        public uint Owner;
        public AttributeId AttributeId;
        public ValueModifier Value;

        public StatisticModifier(uint owner, AttributeId id, ValueModifier value)
        {
            Owner = owner;
            AttributeId = id;
            Value = value;
        }
    }
}
