/*
 * A node record with the cost fields F, G and H and parent coordinates, a binary min-heap kept in
 * a List<T>, and a comparer that orders int indices by the F value of entries in a shared
 * PathFinderNodeFast array. With that comparer the heap stores indices, not nodes, so changing a
 * node's F while its index is queued breaks the heap order.
 */
using System.Collections.Generic;

namespace DarkQuestSilverlight
{
    public struct PathFinderNode
    {
        public int F;
        public int G;
        public int H;
        public int X;
        public int Y;
        public int PX;
        public int PY;
    }

    public class PriorityQueueB<T>
    {
        private List<T> InnerList;
        private IComparer<T> Comparer;

        public PriorityQueueB(IComparer<T> comparer, int capacity)
        {
            Comparer = comparer;
            InnerList = new List<T>(capacity);
        }

        public int Count
        {
            get { return InnerList.Count; }
        }

        public void Clear()
        {
            InnerList.Clear();
        }

        public void Push(T item)
        {
            // Sift up: the new item swaps with its parent at (i - 1) / 2 while it compares
            // strictly smaller, and stops at a tie.
            int child = InnerList.Count;
            InnerList.Add(item);
            while (child > 0)
            {
                int parent = (child - 1) / 2;
                if (Comparer.Compare(InnerList[child], InnerList[parent]) >= 0)
                {
                    break;
                }
                Swap(child, parent);
                child = parent;
            }
        }

        public T Pop()
        {
            // Popping an empty queue throws, because InnerList[0] does not exist.
            T result = InnerList[0];
            int last = InnerList.Count - 1;
            // The last item moves to the root and sifts down toward the smaller child. When the
            // popped item was the only one, it is removed and the loop ends at once.
            InnerList[0] = InnerList[last];
            InnerList.RemoveAt(last);

            int parent = 0;
            while (true)
            {
                int smallest = parent;
                int left = parent * 2 + 1;
                int right = left + 1;
                if (left < InnerList.Count && Comparer.Compare(InnerList[left], InnerList[smallest]) < 0)
                {
                    smallest = left;
                }
                if (right < InnerList.Count && Comparer.Compare(InnerList[right], InnerList[smallest]) < 0)
                {
                    smallest = right;
                }
                if (smallest == parent)
                {
                    break;
                }
                Swap(parent, smallest);
                parent = smallest;
            }
            return result;
        }

        private void Swap(int a, int b)
        {
            T temp = InnerList[a];
            InnerList[a] = InnerList[b];
            InnerList[b] = temp;
        }
    }

    public class ComparePFNodeMatrix : IComparer<int>
    {
        private PathFinderNodeFast[] Matrix;

        public ComparePFNodeMatrix(PathFinderNodeFast[] matrix)
        {
            Matrix = matrix;
        }

        public int Compare(int a, int b)
        {
            // Only F is compared; the order of ties depends on their positions in the heap.
            return Matrix[a].F.CompareTo(Matrix[b].F);
        }
    }
}
