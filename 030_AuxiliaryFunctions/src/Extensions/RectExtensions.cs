using System.Windows;

namespace AuxiliaryFunctions.Extensions
{
    public static class RectExtensions
    {
        /// <summary>
        /// A rectangle with an area: not Rect.Empty and wider and higher than 0 (a default Rect is
        /// not valid).
        /// </summary>
        public static bool IsValid(this Rect rect) => !rect.IsEmpty && rect.Width > 0 && rect.Height > 0;

        public static Point Center(this Rect rect) => new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
    }
}
