using System;

namespace AuxiliaryFunctions.Extensions
{
    public enum SizeUnit
    {
        B,
        KB,
        MB,
        GB,
        TB
    }

    public static class SizeExtensions
    {
        /// <summary>
        /// The byte count in the unit (1 KB = 1024 B), rounded to the decimals; negative decimals
        /// leave it unrounded.
        /// </summary>
        public static (double, SizeUnit) BytesToSize(this long bytes, SizeUnit unit, int decimals)
        {
            double size = bytes / Math.Pow(1024, (int)unit);
            return (decimals < 0 ? size : Math.Round(size, decimals), unit);
        }
    }
}
