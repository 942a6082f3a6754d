/*
 * Parses decimals written with either a comma or a dot, so "1,5" gives 1.5, and returns the
 * initial value on failure; aTextValue must not be null.
 */
using System.Globalization;

namespace Brilato.Core
{
    public static class nqTextToNumericConverters
    {
        public static double ToDouble(string aTextValue, double aInitialValue)
        {
            double result = aInitialValue;
            if (!double.TryParse(aTextValue.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                result = aInitialValue;
            return result;
        }
    }
}
