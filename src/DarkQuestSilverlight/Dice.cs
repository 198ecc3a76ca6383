/*
 * DiceRoller holds a roll's hero, rolling flag, selection index, roll id and cell.
 */
namespace DarkQuestSilverlight
{
    public class DiceRoller
    {
        public MapObject Hero;
        public bool IsRolling;
        public int SelectedIndex;
        public DiceRollId RollId;
        public GridCell PointOfInterest;
    }
}
