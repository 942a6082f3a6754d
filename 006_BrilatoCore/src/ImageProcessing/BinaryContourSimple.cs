using System;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Detects borders within the given task roi. The target image is filled white. Has no relevance to the image dimensions or direction - ut behaves exactly the same for all sides.
    /// The given roi of the source and target image should have the same size. The nature of this algorithm is to evaluate 4 lines frame and not to search in the inner area. Use the
    /// BinaryLineDetector or BinaryContinuous for inner objects. This task can be used on the line detection result, if the line must have a width of at least one (14.12.2020).
    /// </summary>
    public class BinaryContourSimple : BinaryImageTask
    {        
        /// <summary>
        /// For each ROI row and column, only the first pure black (0) pixel seen from each of the
        /// four sides is marked. Gray values are never marked, and inner holes are not traced.
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            ExecutionInfo info = GetExecutionInfo(width, height);
            Rectangle roi = info.Roi;

            FillImageData(targetImagePointer, 255, stride * height);
            byte* ptrSource = info.GetLinePointer((byte*)sourceImagePointer, stride);
            byte* ptrTarget = info.GetLinePointer((byte*)targetImagePointer, stride);

            byte* sourceForLoop = ptrSource;
            byte* targetForLoop = ptrTarget;
            byte* ptrSourceAdd, ptrTargetAdd;
            int maxX = roi.Width - 1;
            int maxY = roi.Height - 1;
            // The byte offset of the last ROI row, used as the starting point for the bottom-up
            // scan.
            int maxYStride = stride * maxY;


            // top 
            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                ptrSourceAdd = sourceForLoop;
                ptrTargetAdd = targetForLoop;

                // left next
                for (int x = roi.Left; x < roi.Right; x++)
                {

                    //if white, continue. If black ring element found, set outlined 
                    if (*ptrSourceAdd == 0)
                    {
                        *ptrTargetAdd = 0;
                        break; // innner loop
                    }

                    ptrSourceAdd++;
                    ptrTargetAdd++;
                }

                sourceForLoop += stride;
                targetForLoop += stride;
            }

            sourceForLoop = ptrSource + maxX;
            targetForLoop = ptrTarget + maxX;

            // right next
            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                ptrSourceAdd = sourceForLoop;
                ptrTargetAdd = targetForLoop;

                // Loop counters are relative to the ROI here, while the top pass uses absolute
                // coordinates. Both cover roi.Width pixels.
                for (int x = maxX; x >= 0; x--)
                {
                    // white after whit, continue
                    if (*ptrSourceAdd == 0)
                    {
                        *ptrTargetAdd = 0;
                        break; // innner loop
                    }

                    ptrSourceAdd--;
                    ptrTargetAdd--;
                }

                sourceForLoop += stride;
                targetForLoop += stride;
            }

            // left
            for (int x = 0; x < roi.Width; x++)
            {
                ptrSourceAdd = ptrSource + x;
                ptrTargetAdd = ptrTarget + x;

                // left next
                for (int y = 0; y < roi.Height; y++)
                {
                    // white after whit, continue
                    if (*ptrSourceAdd == 0)
                    {
                        *ptrTargetAdd = 0; // ptrSource contains black grays (is part of object) and is at least bordered by one wihte pixel, set bordering pixel of x  to black
                        break; // innner loop
                    }

                    ptrSourceAdd += stride;
                    ptrTargetAdd += stride;
                }
            }

            // bottom
            for (int x = 0; x < roi.Width; x++)
            {
                ptrSourceAdd = ptrSource + maxYStride + x;
                ptrTargetAdd = ptrTarget + maxYStride + x;

                // left next
                for (int y = maxY; y >= 0; y--)
                {
                    // white after whit, continue
                    if (*ptrSourceAdd == 0)
                    {
                        *ptrTargetAdd = 0; // ptrSource contains black grays (is part of object) and is at least bordered by one wihte pixel, set bordering pixel of x  to black
                        break; // innner loop
                    }

                    ptrSourceAdd -= stride;
                    ptrTargetAdd -= stride;
                }
            }
        }
    }
}
