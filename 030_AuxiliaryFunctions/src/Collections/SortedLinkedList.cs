using System.Collections.Generic;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// A linked list kept in the order of its comparer: Add inserts in place (items arrive nearly
    /// in order, so the search starts at the tail), RemoveTruncHead takes the head off up to an item.
    /// Not thread-safe: the caller locks.
    /// </summary>
    public class SortedLinkedList<T>
    {
        private readonly LinkedList<T> m_List = new LinkedList<T>();
        private readonly IComparer<T> m_Comparer;

        public SortedLinkedList(IComparer<T> comparer)
        {
            m_Comparer = comparer;
        }

        public int Count => m_List.Count;

        public void Add(T item)
        {
            var node = m_List.Last;
            while (node != null && m_Comparer.Compare(node.Value, item) > 0)
            {
                node = node.Previous;
            }
            if (node == null)
                m_List.AddFirst(item);
            else
                m_List.AddAfter(node, item);
        }

        /// <summary>
        /// Removes and returns, in order, every item up to and including <paramref name="last"/>
        /// (all items not after it); nothing when the head already comes after it.
        /// </summary>
        public List<T> RemoveTruncHead(T last)
        {
            var removed = new List<T>();
            while (m_List.First != null && m_Comparer.Compare(m_List.First.Value, last) <= 0)
            {
                removed.Add(m_List.First.Value);
                m_List.RemoveFirst();
            }
            return removed;
        }
    }
}
