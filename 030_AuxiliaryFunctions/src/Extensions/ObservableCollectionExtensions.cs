using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AuxiliaryFunctions.Extensions
{
    public static class ObservableCollectionExtensions
    {
        /// <summary>True when the two differ in count or in an item at the same index.</summary>
        public static bool ContentDifferent<T>(this ObservableCollection<T> me, IList<T> other)
        {
            return me.Count != other.Count || me.Where((item, i) => !Equals(item, other[i])).Any();
        }

        /// <summary>Replaces the content by the other's items, keeping the collection itself.</summary>
        public static void Assign<T>(this ObservableCollection<T> me, IEnumerable<T> other)
        {
            var items = other.ToList();
            me.Clear();
            foreach (var item in items)
            {
                me.Add(item);
            }
        }
    }
}
