/*
 * ItemHolder places a game object in an equipment slot and index with a stack count; both filled
 * constructors start the stack at 1, and the two-argument one uses index 0.
 */
using System;
using System.Collections.Generic;

namespace DarkQuestSilverlight
{
    public class ItemHolder
    {
        public GameObject Object;
        public EquipedSlot Slot;
        public int Index;
        public int Stack;

        public ItemHolder()
        {

        }

        public ItemHolder(GameObject item, EquipedSlot slot, int index)
        {
            Object = item;
            Slot = slot;
            Index = index;
            Stack = 1;
        }

        public ItemHolder(GameObject item, EquipedSlot slot)
        {
            Object = item;
            Slot = slot;
            Index = 0;
            Stack = 1;
        }
    }
}
