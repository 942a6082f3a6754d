using System;
using System.Collections.Generic;

namespace AuxiliaryFunctions.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The first element for each distinct key, in the source order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (T item in source)
            {
                if (seen.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }
    }
}
