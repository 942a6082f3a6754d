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

        /// <summary>
        /// The source in consecutive batches of size elements; the last one may be shorter.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size)
        {
            var batch = new List<T>(size);
            foreach (T item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<T>(size);
                }
            }
            if (batch.Count > 0)
            {
                yield return batch;
            }
        }
    }
}
