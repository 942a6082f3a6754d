using System;

namespace AuxiliaryFunctions
{
    public static class TimeSpanExtensions
    {
        /// <summary>A time span of the given microseconds (one tick is 0.1 µs; finer parts are cut off).</summary>
        public static TimeSpan FromMicrons(double microns)
        {
            return new TimeSpan((long)(microns * 10));
        }

        /// <summary>The time span in whole microseconds, rounded.</summary>
        public static int ToRoundedMicrons(this TimeSpan timeSpan)
        {
            return (int)Math.Round(timeSpan.Ticks / 10D);
        }
    }
}
