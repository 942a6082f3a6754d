using System;
using System.Windows.Media;

namespace JalbeNix.DefectQueue.Utils
{
    internal static class ColorConvertion
    {
        /// <summary>
        /// Reads a colour setting: a colour name ("Red") or a hex value ("#FF0000", "#80FF0000").
        /// </summary>
        public static bool TryGetColorFromString(string value, out Color color)
        {
            color = default(Color);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            try
            {
                color = (Color)ColorConverter.ConvertFromString(value.Trim());
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
