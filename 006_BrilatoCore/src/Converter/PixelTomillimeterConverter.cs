/*
 * Converts pixel counts to millimetres by multiplying by Resolution.Value, and converts back by
 * dividing and rounding. Resolution.Value is read on every call, so a subclass that supplies a
 * changing value always gets the current one.
 */
using System;

namespace Brilato.Core.Converter
{
    public abstract class PixelToMillimeterConverter<T> : LinearConverter<T, int,double>
        where T : new()
    {
        

        public override IResolution Resolution { get; set; }

        public override double Convert(int pixel)
        {
            return pixel * Resolution.Value;
        }

        public override int ConvertBack(double millimeter)
        {
            // Math.Round uses banker's rounding by default, so 2.5 pixels becomes 2 and 3.5
            // becomes 4.
            return (int) Math.Round(millimeter / Resolution.Value);
        }

        /// <summary>
        /// Divides by Resolution.Value as ConvertBack does, then takes NearestOdd of the pixels.
        /// </summary>
        public int ConvertBackNearestOdd(double millimeter)
        {
            return NearestOdd(millimeter / Resolution.Value);
        }
    }
}
