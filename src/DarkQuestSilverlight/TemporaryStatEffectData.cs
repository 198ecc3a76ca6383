/*
 * One temporary stat change: amount, attribute, uses left, owning object and usage kind, spent by
 * MapObject.UseTemporaryAttribute.
 */
namespace DarkQuestSilverlight
{
    public class TemporaryStatEffectData
    {
        public int Amount;
        public AttributeId AttributeId;
        public int UsesRemaining;
        public GameObject ScriptOwner;
        public TemporaryStatEffectUsageId UsageId;
    }
}
