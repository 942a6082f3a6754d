/*
 * Moves the pixels inside the ROI to another place in the same image: each pixel is copied to the
 * area at TargetImageOffset and then overwritten in place with ColorToSet. The incoming target
 * pointer is replaced by the source pointer, so source and target share one buffer. The base class
 * supplies the line and pixel counts and the start pointers for the ROI and the target position.
 * The finally block clears a ROI that was filled in for this call, even when the size check
 * throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using ImagingCore;

namespace Brilato.Core.ImageProcessing
{
    public class TranslateMySelfTask : ImageTranslateTask
    {
        public Color ColorToSet { get; set; } = Color.Black;

        /// <summary>
        /// The copy destination inside the image is the target offset.
        /// </summary>
        protected override Point TargetStartLocation => TargetImageOffset;

        /// <summary>
        /// Copy the processed area to the target and fill it in the source image with the color to set
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // A missing ROI defaults to the whole image for this call only.
            bool roiDefaulted = Roi == null;
            if (roiDefaulted)
            {
                Roi = new Rectangle(0, 0, width, height);
            }
            try
            {
            CheckTargetImageSize(width, height);
            var roi = Roi.Value;

            // Fewer than 4 bytes of row padding are taken to mean one byte per pixel.
            bool isGray = stride - width < 4;
            var numOfLines = NumberOfLinesToProcess;
            var numberOfPixel = NumberOfPixelToProcessPerLine;

            targetImagePointer = sourceImagePointer;
            if (isGray)
            {
                // Gray images are filled with the red component of ColorToSet.
                byte val = ColorToSet.R;
                GetStartPointersGray(sourceImagePointer, targetImagePointer, stride, stride, out byte* source, out byte* target);
                for (int y = 0; y < numOfLines; y++)
                {
                    byte* tmpS = source;
                    byte* tmpT = target;
                    // Each pixel is read into the target before it is filled, so the moved copy
                    // keeps the original value.
                    for (var x = 0; x < numberOfPixel; x++)
                    {
                        /* copy to target */
                        *tmpT = *tmpS; 

                        /* process source image */
                        *tmpS = val;

                        tmpS += 1;
                        tmpT += 1;
                    }
                    source += stride;
                    target += stride;
                }
            }
            else
            {
                // Color images are filled with the full ARGB value, alpha included.
                uint val = (uint)ColorToSet.ToArgb();
                // Rows are stepped by width uints, which treats the buffer as unpadded 32-bit
                // rows.
                GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, width, width, out uint* source, out uint* target);
                for (int y = 0; y < numOfLines; y++)
                {
                    uint* tmpS = source;
                    uint* tmpT = target;
                    for (var x = 0; x < numberOfPixel; x++)
                    {
                        /* copy to target */
                        *tmpT = *tmpS;

                        /* process source image */
                        *tmpS = val;

                        tmpS += 1;
                        tmpT += 1;
                    }
                    source += width;
                    target += width;
                }
            }
            }
            finally
            {
                if (roiDefaulted)
                {
                    Roi = null;
                }
            }
        }       
    }
}
