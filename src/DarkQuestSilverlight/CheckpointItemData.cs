/*
 * Records one item's id, stack count and equipped slot position for a checkpoint.
 */
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class CheckpointItemData
    {
        public string Id;
        public int Count;
        public EquipedSlot Slot;
        public int SlotIndex;
    }
}
