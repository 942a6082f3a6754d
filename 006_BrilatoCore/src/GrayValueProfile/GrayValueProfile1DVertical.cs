/*
 * Builds a vertical gray value profile from the ROI one row at a time. Each row's pixels are split
 * into gray, red, green and blue int buffers, then EvaluateLine is called for that row. Red mode
 * reads the single center column and Green or Blue reads three centered columns. Any other mode
 * reads the full ROI width.
 */
using System.Drawing;
using TubeContracts.Enums;

namespace Brilato.Core.GrayValueProfile
{
    public class GrayValueProfile1DVertical : GrayValueProfile1D
    {
        public GrayValueProfile1DVertical(Rectangle roi) : base(roi, true)
        {
        }

        protected override unsafe void FillBuffer(GrayValueProfileEvaluationMode mode, GrayValueProfileFilterType filter)
        {
            var bufferRoi = Roi;
            switch (mode)
            {
                case GrayValueProfileEvaluationMode.Red:
                    // Example: X 10 and width 20 give column 20, or columns 19 to 21 for Green and
                    // Blue.
                    bufferRoi = new Rectangle(bufferRoi.X + bufferRoi.Width / 2, bufferRoi.Y, 1, bufferRoi.Height);
                    break;
                case GrayValueProfileEvaluationMode.Green:
                case GrayValueProfileEvaluationMode.Blue:
                    bufferRoi = new Rectangle(bufferRoi.X + bufferRoi.Width / 2 - 1, bufferRoi.Y, 3, bufferRoi.Height);
                    break;
            }

            // The lock spans every pointer read until the unlock after the last row.
            LockSourceImage();

            var width = bufferRoi.Width;
            var height = bufferRoi.Height;

            // TempBuffer must be an RGB tuple buffer at least as wide as the chosen strip, or the
            // writes below fail.
            var rgbBuffer = TempBuffer;
            var gray = (int*)TempBuffer.Gray.MemoryPtr;
            var red = (int*)rgbBuffer.R.MemoryPtr;
            var green = (int*)rgbBuffer.G.MemoryPtr;
            var blue = (int*)rgbBuffer.B.MemoryPtr;

            for (int y = 0; y < height; y++)
            {
                // Pixels are packed 32-bit values with red in bits 16–23, green in 8–15 and blue
                // in 0–7.
                var srcPixels = GetPointer(bufferRoi.Left, bufferRoi.Top + y);

                for (int x = 0; x < width; x++)
                {
                    var r = ((*srcPixels >> 16) & 0xff);
                    var g = ((*srcPixels >> 8) & 0xff);
                    var b = ((*srcPixels >> 0) & 0xff);

                    // Weighted luma, truncated toward zero, e.g. pure white (255, 255, 255) gives
                    // 254.
                    gray[x] = (int)(0.2989 * r + 0.587 * g + 0.114 * b);
                    red[x] = r;
                    green[x] = g;
                    blue[x] = b;
                    ++srcPixels;
                }

                EvaluateLine(y, width, mode);
            }

            UnlockSourceImage();
        }

    }
}
