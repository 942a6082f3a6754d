/*
 * Scales Random.NextDouble's value in [0, 1) to [0, max) or [min, max); for example, min 1 and max
 * 10 give values from 1 up to just below 10.
 */
using System;

namespace Brilato.Core
{
    public static class nqRandomExtensions
    {
        public static double NextDouble(this Random rand, double max)
        {
            return rand.NextDouble() * max;
        }

        public static double NextDouble(this Random rand, double min, double max)
        {
            return min + rand.NextDouble() * (max - min);
        }
    };
}
