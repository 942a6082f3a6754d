using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
    public class ColorFill : ImageTask
    {
        public Color FillColor { get; set; } = Color.White;
        /// <summary>
        /// This method fills the specified colorBuffer of the color image with a specific rgbaColor.
        /// </summary>
        public unsafe override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int columnsInUse, int width, int height)
        {
            // columnsInUse is used for the ROI but width is used as the row step; both must
            // describe the same buffer layout.
            ExecutionInfo executionInfo = GetExecutionInfo(columnsInUse, height);
            Rectangle roi = executionInfo.Roi;
            uint argbValue = (uint)FillColor.ToArgb();
            uint* source = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);
            uint* sourcePtr;

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                sourcePtr = source;
                for (int x = roi.Left; x < roi.Right; x++, sourcePtr++)
                {
                    *sourcePtr = argbValue;
                }
                source += width;
            }
        }
    }

    /// <summary>
    /// This class fills all pixel of the source image with a FillColor if the mask pixel is 0.
    /// The mask and the source must have the same dimensions.
    /// </summary>
    /// <remarks>
    /// The current version has no error checking for dimensions. 
    /// </remarks>
    public unsafe class ColorFillMask : ImageTask
    {
        public Color FillColor { get; set; } = Color.White;
        public IntPtr MaskImagePtr { get; set; }
        public int MaskStride { get; set; }

        public override void Execute(IntPtr sourceImagePointer, IntPtr destImagePointer, int stride, int width, int height)
        {
            ExecutionInfo executionInfo = GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;
            uint argbValue;
             {
                Color colorToFill = FillColor;
                argbValue = (uint)colorToFill.ToArgb();
            }

            uint* source = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);
            uint* destArray = destImagePointer == IntPtr.Zero ? source : (uint*)executionInfo.GetStartPointer((int*)destImagePointer, width);
            // The mask is a one-byte-per-pixel image with its own MaskStride; it must cover the
            // same ROI as the source.
            byte* mask = GetExecutionInfo(width, height).GetStartPointer((byte*)MaskImagePtr, MaskStride);
            uint* sourcePtr;
            uint* dest;
            byte* maskPtr;

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                sourcePtr = source;
                dest = destArray;
                maskPtr = mask;
                for (int x = roi.Left; x < roi.Right; x++, sourcePtr++, dest++, maskPtr++)
                {
                    // A mask value of 0 selects the fill color. Any other value copies the source
                    // pixel.
                    if (*maskPtr == 0)
                        *dest = argbValue;
                    else
                        *dest = *sourcePtr;
                }
                source += width;
                destArray += width;
                mask += MaskStride;
            }
        }
    }
}
