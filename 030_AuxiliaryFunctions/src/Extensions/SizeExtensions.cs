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

        /// <summary>
        /// The byte count in the largest unit that keeps it at 1 or above (bytes below 1 KB), to two decimals.
        /// </summary>
        public static (double, SizeUnit) BytesToSize(this long bytes)
        {
            var unit = SizeUnit.B;
            while (unit < SizeUnit.TB && Math.Abs(bytes) >= Math.Pow(1024, (int)unit + 1))
            {
                unit++;
            }
            return bytes.BytesToSize(unit, 2);
        }
    }
}
