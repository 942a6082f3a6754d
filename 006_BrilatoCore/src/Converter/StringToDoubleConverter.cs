/*
 * Parses user text as a double using the invariant culture, with commas treated as decimal points.
 * On failure it returns false and a fallback value.
 */
using System;
using System.Globalization;

namespace Brilato.Core.Converter
{
    public static class StringToDoubleConverter
    {
        private static NumberStyles DefaultNumberStyle =>
            NumberStyles.AllowLeadingWhite
            |NumberStyles.AllowTrailingWhite
            |NumberStyles.AllowLeadingSign
            |NumberStyles.AllowDecimalPoint;

        public static bool Convert(string numberAsString, out double result, double initialValue = 0)
        {
            if (numberAsString == null)
            {
                throw new ArgumentNullException(nameof(numberAsString));
            }

            // Every comma is replaced, and AllowThousands and AllowExponent are absent. So "3,5"
            // parses as 3.5, but "1,234.5" becomes "1.234.5" and fails, and "1e3" also fails.
            if (double.TryParse(
                numberAsString.Replace(',','.'),
                DefaultNumberStyle,
                CultureInfo.InvariantCulture,
                // override local culture of user because we want to force ASCII point notation (because of WPF-Databinding-Bug)
                out double number))
            {
                result = number;
                return true;
            }

            // On failure the out value is initialValue, which is 0 unless the caller passes
            // another value.
            result = initialValue;
            return false;
        }
    }
}
