using System;
using System.Drawing;

namespace ImagingCore
{
    /// <summary>
    /// Morphology on 8-bit images with a rectangular element centred on each pixel: a pixel of
    /// the region of interest becomes <c>allValue</c> where every image pixel under the element
    /// has that value, else <c>otherValue</c>. With (255, 0) this erodes white, with (0, 255) it
    /// dilates white. Source and target share the stride; pixels outside the region stay as they are.
    /// </summary>
    public unsafe class BinaryMorphology
    {
        public void Process(IntPtr source, int stride, Size size, Rectangle roi, IntPtr target, Size element, int allValue, int otherValue)
        {
            roi.Intersect(new Rectangle(Point.Empty, size));
            if (roi.Width <= 0 || roi.Height <= 0)
                return;
            int left = element.Width / 2, right = element.Width - 1 - left;
            int up = element.Height / 2, down = element.Height - 1 - up;
            byte* src = (byte*)source, dst = (byte*)target;
            // rows reachable from the region; per row and column: count of allValue pixels and of
            // image pixels in the horizontal window
            int y0 = Math.Max(0, roi.Top - up), y1 = Math.Min(size.Height, roi.Bottom + down);
            int rows = y1 - y0, columns = roi.Width;
            var hits = new int[rows * columns];
            var cells = new int[columns];
            for (int y = 0; y < rows; y++)
            {
                byte* s = src + (long)(y0 + y) * stride;
                for (int x = 0; x < columns; x++)
                {
                    int a = Math.Max(0, roi.Left + x - left), b = Math.Min(size.Width - 1, roi.Left + x + right);
                    int n = 0;
                    for (int i = a; i <= b; i++)
                        if (s[i] == allValue)
                            n++;
                    hits[y * columns + x] = n;
                    cells[x] = b - a + 1;
                }
            }
            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                int a = Math.Max(0, y - up) - y0, b = Math.Min(size.Height - 1, y + down) - y0;
                byte* d = dst + (long)y * stride + roi.Left;
                for (int x = 0; x < columns; x++)
                {
                    int n = 0;
                    for (int r = a; r <= b; r++)
                        n += hits[r * columns + x];
                    d[x] = (byte)(n == cells[x] * (b - a + 1) ? allValue : otherValue);
                }
            }
        }
    }
}
