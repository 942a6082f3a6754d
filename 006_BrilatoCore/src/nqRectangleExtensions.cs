/*
 * Midpoint helpers for Rectangle and RectangleF. The int versions use integer division, so Left 0
 * and Width 5 give MidX 2, while the float versions give 2.5.
 */
using System.Drawing;
using System.Runtime.CompilerServices;


namespace Brilato.Core
{
    public static class nqRectangleExtensions
    {
        public static int MidX(this Rectangle rect)
        {
            return (rect.Left + rect.Width / 2);
        }
        public static int MidY(this Rectangle rect)
        {
            return (rect.Top + rect.Height / 2);
        }
        public static float MidX(this RectangleF rect)
        {
            return (rect.Left + rect.Width / 2);
        }
        public static float MidY(this RectangleF rect)
        {
            return (rect.Top + rect.Height / 2);
        }

    }
}
