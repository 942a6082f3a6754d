using System;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Detects the outer and inner contour on the image using a given kernel. The kernel may no be even.
    /// For performance reasons, this task should be applied on an image with only small objects. Sourch and target image
    /// must have different adresses.
    /// </summary>
    public class BinaryContour : BinaryImageTask
    {
        /// <summary>
        /// A 3x3 neighbourhood, so a foreground pixel that touches white in any of its eight
        /// neighbours becomes contour.
        /// </summary>
        private Kernel m_Kernel = new Kernel(3);

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            ExecutionInfo info = GetExecutionInfo(width, height);
            Rectangle roi = info.Roi;

            // The target starts white, and only contour pixels are drawn black.
            FillImageData(targetImagePointer, 255, stride * height);
            byte* ptrSource = info.GetStartPointer((byte*)sourceImagePointer, stride);
            byte* ptrTarget = info.GetStartPointer((byte*)targetImagePointer, stride);

            for (int j = roi.Top; j < roi.Bottom; j++)
            {
                byte* ptrSourceAdd = ptrSource;
                byte* ptrTargetAdd = ptrTarget;

                for (int i = roi.Left; i < roi.Right; i++)
                {
                    if(*ptrSourceAdd != 255) // if white, don't check for background
                    {
                        // Outside the image the kernel is filled with background, so objects
                        // touching the border get a contour there.
                        m_Kernel.FillBackgroundOnBoundary((IntPtr)ptrSourceAdd, 1, i, j, stride, width, height);
                        var data = m_Kernel.GetData();

                        foreach (byte b in data)
                        {
                            if (b == 255)
                            {
                                *ptrTargetAdd = 0; // ptrSource contains black grays (is part of object) and is at least bordered by one wihte pixel, set bordering pixel of x  to black
                                break;
                            }
                        }
                    }
                    
                    ptrSourceAdd ++;
                    ptrTargetAdd ++;
                }

                ptrSource += stride;
                ptrTarget += stride;
            }
        }
    }
}
