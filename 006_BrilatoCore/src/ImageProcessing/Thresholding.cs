/*
 * Turns a grayscale or 32-bit image into an 8-bit mask in which pixels outside the configured
 * color limits become 255 and all others 0. The pixel size is inferred from stride alone. Mask
 * rows use the gray stride derived from width, so the target buffer must be sized for that stride
 * and not for the source's.
 */
using System;
using System.Drawing.Imaging;

namespace Brilato.Core.ImageProcessing
{
    public class Thresholding : ImageTask
    {
        public Thresholding()
        {
        }

        public Thresholding(ColorThresholds thresholds)
        {
            Thresholds = thresholds;
        }

        public ColorThresholds Thresholds { get; set; }

        /// <summary>
        /// Execute for grayscale or 32-bit color images
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            var thresholds = Thresholds;
            // Less than 4 bytes of row padding means one byte per pixel. Width 10 with stride 12
            // is gray; a 32-bit row of width 10 has stride 40, and 30 is not below 4.
            bool isStrideGray = stride - width < 4;
            // In the color branch the source is a uint pointer, so stepping by width moves one
            // packed row of 32-bit pixels.
            var strideApplied = isStrideGray ? stride : width;
            var targetStride = GetStrideGrayFromWidth(width);

            byte* target = (byte*)targetImagePointer;
            if (isStrideGray)
            {
                byte* source = (byte*)sourceImagePointer;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        byte val = source[x];
                        // Gray values are checked against the red limits only.
                        if (thresholds.Red.IsOutOfLimit(val))
                        {
                            target[x] = 255;
                        }
                        else
                        {
                            target[x] = 0;
                        }
                    }
                    source += strideApplied;
                    target += targetStride;
                }
            }
            else
            {
                uint* source = (uint*)sourceImagePointer;
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        // Read as a uint, the pixel is ARGB: red is bits 16–23, green 8–15 and
                        // blue 0–7. Alpha is ignored.
                        byte r = (byte)(source[x] >> 16);
                        byte g = (byte)(source[x] >> 8);
                        byte b = (byte)(source[x] >> 0);

                        if (thresholds.IsOutOfLimit(r, g, b))
                        {
                            target[x] = 255;
                        }
                        else
                        {
                            target[x] = 0;
                        }
                    }
                    source += strideApplied;
                    target += targetStride;
                }
            }
        }      
    }
}
