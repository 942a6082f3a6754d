using System.Linq;

namespace AuxiliaryFunctions.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>True when both arrays hold equal elements in the same order (two nulls are equal).</summary>
        public static bool IsEqual<T>(this T[] array, T[] other)
        {
            if (array == null || other == null)
                return array == other;
            return array.SequenceEqual(other);
        }
    }
}
