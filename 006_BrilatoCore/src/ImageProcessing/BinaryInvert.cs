/*
 * Inverts a binary image inside the execution region, writing into the target or, when the target
 * pointer is zero, back into the source.
 */
using System;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
    public class BinaryInvert : BinaryImageTask
    {
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;
            byte* ptrSourceLine = executionInfo.GetLinePointer((byte*)sourceImagePointer.ToPointer(), stride);
            byte* ptrTargetLine = (targetImagePointer == IntPtr.Zero) ?
                ptrSourceLine : executionInfo.GetLinePointer((byte*)targetImagePointer.ToPointer(), stride);

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                for (int x = roi.Left; x < roi.Right; x++)
                {
                    // Only pixels equal to foreground become background; every other value, gray
                    // levels included, becomes foreground.
                    ptrTargetLine[x] = (ptrSourceLine[x] == GRAY_VALUE_FOREGROUND) ? GRAY_VALUE_BACKGROUND : GRAY_VALUE_FOREGROUND;
                }

                // Go to next line.
                ptrSourceLine += stride;
                ptrTargetLine += stride;
            }
        }
    }
}
