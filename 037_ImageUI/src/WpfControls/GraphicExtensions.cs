using System;

namespace ImageUI.WpfControls
{
    /// <summary>Conversions between the GDI+ (System.Drawing) and WPF (System.Windows) geometry types.</summary>
    public static class GraphicExtensions
    {
        /// <summary>True when the rectangle covers no pixel (no width or no height).</summary>
        public static bool IsAreaEmpty(this System.Drawing.Rectangle rect)
        {
            return rect.Width <= 0 || rect.Height <= 0;
        }

        /// <summary>The point rounded to whole pixels.</summary>
        public static System.Drawing.Point ToGdiPoint(this System.Windows.Point point)
        {
            return new System.Drawing.Point((int)Math.Round(point.X), (int)Math.Round(point.Y));
        }

        /// <summary>The rectangle rounded to whole pixels; an empty WPF rectangle gives an empty one.</summary>
        public static System.Drawing.Rectangle ToGdiRectangle(this System.Windows.Rect rect)
        {
            if (rect.IsEmpty)
            {
                return System.Drawing.Rectangle.Empty;
            }
            return new System.Drawing.Rectangle((int)Math.Round(rect.X), (int)Math.Round(rect.Y), (int)Math.Round(rect.Width), (int)Math.Round(rect.Height));
        }

        public static System.Windows.Rect ToWpfRectangle(this System.Drawing.Rectangle rect)
        {
            return new System.Windows.Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>The rectangle where it lies once the image of the given size is turned by 180 degrees.</summary>
        public static System.Drawing.Rectangle RotateInImage180(this System.Drawing.Rectangle rect, int imageWidth, int imageHeight)
        {
            return new System.Drawing.Rectangle(imageWidth - rect.Right, imageHeight - rect.Bottom, rect.Width, rect.Height);
        }

        /// <summary>The vector pointing the other way.</summary>
        public static System.Windows.Vector Invert(this System.Windows.Vector vector)
        {
            return new System.Windows.Vector(-vector.X, -vector.Y);
        }

        public static System.Windows.Point ToPoint(this System.Windows.Vector vector)
        {
            return new System.Windows.Point(vector.X, vector.Y);
        }
    }
}
