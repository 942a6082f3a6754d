using System;
using AuxiliaryFunctions;
using TubeContracts.Hardware;

namespace Brilato.Core.Illumination
{
    /// <summary>
    /// Converts between TimeSpan and microseconds and snaps flash durations and delays to the
    /// values the lighting accepts.
    /// </summary>
    public class IlluminationTimingsCalculator : IIlluminationTimingsCalculator
    {

        private static IlluminationTimingsCalculator instance;
        /// <summary>
        /// Lazily created on first access without locking.
        /// </summary>
        public static IlluminationTimingsCalculator Instance => instance ?? (instance = new IlluminationTimingsCalculator());



        public double FlashDurationIncrementInMicrons => ToMicrons(nqConst.FlashDurationIncrement);

        /// <summary>
        /// converts the TimeSpan to micro seconds
        /// </summary>
        /// <param name="timeSpan"></param>
        /// <returns></returns>
        public double ToMicrons(TimeSpan timeSpan)
        {
            // One tick is 100 ns, so 10 ticks make one microsecond; 25 ticks give 2.5.
            return timeSpan.Ticks / 10D;
        }

        /// <summary>
        /// converts from a microns value to a TimeSpan . NOTE: this can have rounding error, always truncates decimal  off value
        /// </summary>
        /// <param name="microns"></param>
        /// <returns></returns>
        public TimeSpan FromMicrons(double microns)
        {
            // The cast truncates toward zero, so 2.57 µs becomes 25 ticks, that is 2.5 µs.
            return new TimeSpan((long)(microns * 10));
        }


        /// <summary>
        /// round to the long value 
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public int RoundedMicronsFromTimeSpan(TimeSpan t)
        {
            return (int)Math.Round(ToMicrons(t));
        }

        /// <summary>
        /// returns a valid flash duration of type TimeSpan
        /// </summary>
        /// <param name="inputValue"> inputValue in microns</param>
        public TimeSpan GetValidInputDurations(uint inputValue)
        {
            // Any input at or below the minimum duration returns exactly the minimum, skipping the
            // increment search.
            if (inputValue <= ToMicrons(nqConst.MinimumFlashDuration))
            {
                return nqConst.MinimumFlashDuration;
            }
            return GetNearestFlashDuration(inputValue);
        }

        /// <summary>
        /// returns the valid value between -100 and 1000 for flash delay using the value in microsecnds 
        /// </summary>
        /// <param name="value"> value in microsecond</param>
        public TimeSpan GetValidFlashDelay(int value)
        {
            // Clamped to -100..1000 µs, so 1500 gives 1000 and -250 gives -100.
            double translatedValue = Math.Min(Math.Max((double)value, -100), 1000);
            return FromMicrons(translatedValue);
        }

        /// <summary>
        /// returns the next nearest value for flash duration
        /// </summary>
        /// <param name="wholeNumber"></param>
        /// <returns></returns>
        public TimeSpan GetNearestFlashDuration(uint wholeNumber)
        {
            // Steps up in whole increments until the rounded value reaches the request, stopping
            // at the larger of the two maximum durations.
            double value = FlashDurationIncrementInMicrons;

            // A request above the maximum ends at the first increment multiple at or above that
            // maximum.
            while (value < Math.Max(ToMicrons(nqConst.MaxDurationDefaultUV), ToMicrons(nqConst.MaxDurationDefault)))
            {
                if (Math.Round(value) >= (double)wholeNumber)
                {
                    break;
                }

                value = value + FlashDurationIncrementInMicrons;
            }
            //this is necessary, due to rounding problems (63.3490469990288 rounded to 63.3 instead of 63.4)
            return FromMicrons(Math.Round(value, 1 /*=LinearPrecision*/));
        }
    }
}
