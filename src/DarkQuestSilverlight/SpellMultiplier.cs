/*
 * Pairs a SpellMultiplierId with an integer value, set together through the constructor.
 */
namespace DarkQuestSilverlight
{
    public struct SpellMultiplier
    {
        public SpellMultiplierId Id;
        public int Value;

        public SpellMultiplier(SpellMultiplierId id, int value)
        {
            this.Id = id;
            this.Value = value;
        }
    }
}
