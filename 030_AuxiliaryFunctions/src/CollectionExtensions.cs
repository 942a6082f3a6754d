using System.Collections.Generic;
using System.Linq;

namespace AuxiliaryFunctions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// The values as strings, in their order (null for null): how string-list settings hold
        /// an array of numbers or flags.
        /// </summary>
        public static List<string> ToStringList<T>(this IEnumerable<T> values)
        {
            return values?.Select(value => value.ToString()).ToList();
        }
    }
}
