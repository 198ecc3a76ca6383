/*
 * Collects freed items on a stack bounded by Capacity; once the stack is full, Free silently drops
 * further items.
 */
using System.Collections.Generic;

namespace DarkQuestSilverlight
{
    public class MemoryPool<T>
    {
        private Stack<T> FreeItems;
        private int Capacity;

        public MemoryPool(int capacity)
        {
            Capacity = capacity;
            FreeItems = new Stack<T>(capacity);
        }

        public void Free(T item)
        {
            if (FreeItems.Count < Capacity)
            {
                FreeItems.Push(item);
            }
        }
    }
}
