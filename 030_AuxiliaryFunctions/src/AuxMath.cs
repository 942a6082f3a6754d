/*
 * Holds a generic clamp usable as an extension on any comparable type.
 */
using System;

namespace AuxiliaryFunctions
{
    public static class AuxMath
    {
        /// <summary>Clamps value to the range min..max.</summary>
        public static T LimitValue<T>(this T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;
            // Example: 5.LimitValue(1, 3) gives 3; 2 stays 2.
            return value.CompareTo(max) > 0 ? max : value;
        }
    }
}
