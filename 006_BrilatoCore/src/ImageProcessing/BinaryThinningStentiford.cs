using System;
using System.Linq;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Thinning by repeated passes. Each outer pass runs four scans in different directions and
    /// sets matching foreground pixels to background in the target. The passes stop once two
    /// consecutive passes report the same count.
    /// </summary>
    public class BinaryThinningStentiford : BinaryImageTask
    {
        /// <summary>
        /// Each row holds the expected values of three kernel cells. Those three cells are chosen
        /// by a row of indicesStentiford.
        /// </summary>
        private int[][] kernelsStentiford = new int[][]
        {
            new int[] { 255, 0, 0 },
            new int[] { 0, 0, 255 }
        };

        /// <summary>
        /// These are cell indices into the row-major 3x3 kernel data: {1, 4, 7} is the middle
        /// column and {3, 4, 5} is the middle row.
        /// </summary>
        private int[][] indicesStentiford = new int[][]{
                new int[] { 1, 4, 7 },
                new int[] { 3, 4, 5 }
        };

        private Kernel kernel = new Kernel(3);

        /// <summary>
        /// After every outer pass the target is copied back into the source, so the input image is
        /// overwritten.
        /// </summary>
        public override bool ChangesSourceImage
        {
            get
            {
                return true;
            }
        }

        public unsafe override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // The two counters start one apart so that the while condition is true on the first
            // check.
            int pixelsRemoved = Int32.MaxValue;
            int pixelsRemovedNow = pixelsRemoved - 1;

            // Copy all image data from original image to target.
            CopyImageData(sourceImagePointer, targetImagePointer, stride * height);

            // The source is refreshed from the target only at the end of an outer pass. Within a
            // pass, every scan decides from the same source data.
            while (pixelsRemoved != pixelsRemovedNow)
            {
                // The counters are reset for each pass and add up its four scans, so the exit test
                // compares the last two passes.
                pixelsRemoved = pixelsRemovedNow;
                pixelsRemovedNow = 0;
                for (int kernelRotation = 0; kernelRotation < 4; kernelRotation++)
                {
                    byte* sourcePointer = (byte*)sourceImagePointer.ToPointer();
                    byte* targetPointer = (byte*)targetImagePointer.ToPointer();
                    // Scan order by rotation: 0 runs left to right and top to bottom, 1 runs left
                    // to right and bottom to top, 2 runs right to left and bottom to top, and 3
                    // runs right to left and top to bottom.
                    int maxX = width - 1, maxY = height - 1;
                    int startX = 0, startY = 0;
                    int incX = 1, incY = 1;

                    //Set startX and startY depending on kernel rotation
                    if (kernelRotation == 2 || kernelRotation == 3)
                    {
                        startX = maxX;
                        incX = -1;
                    }
                    if (kernelRotation == 1 || kernelRotation == 2)
                    {
                        startY = maxY;
                        incY = -1;
                    }

                    for (int y = 0, yPlusStartY = startY; y < height; ++y, yPlusStartY += incY)
                    {
                        int lineOffset = stride * yPlusStartY;

                        for (int x = 0, xPlusStartX = startX; x < width; x++, xPlusStartX += incX)
                        {
                            int pos = lineOffset + xPlusStartX;

                            byte* ptrSource = &sourcePointer[pos];
                            byte* ptrTarget = &targetPointer[pos];

                            if (*ptrSource == GRAY_VALUE_FOREGROUND)
                            {
                                // The neighbourhood is read from the source and written to the
                                // target, so pixels removed in this scan do not change later
                                // decisions in the same scan. Neighbours outside the image count
                                // as background.
                                kernel.FillBackgroundOnBoundary(new IntPtr(ptrSource), 1, xPlusStartX, yPlusStartY, stride, width, height);

                                // If the result matches with any of the (maximum four different) kernels (kernel and rotations), mark the foreground
                                // pixel as removable.
                                if (ThinningStentiford(kernel, kernelRotation & 1, kernelRotation >> 1))
                                {
                                    *ptrTarget = GRAY_VALUE_BACKGROUND;
                                }
                                else
                                {
                                    // This branch counts foreground pixels that stayed in place in
                                    // this scan.
                                    pixelsRemovedNow++;
                                }
                            }
                        }
                    }
                }

                // Copy current updates from current to original image for next thinning steps
                CopyImageData(targetImagePointer, sourceImagePointer, stride * height);
            }
        }

        /// <summary>
        /// dataIndex selects the cell triple: even rotations use the middle column and odd
        /// rotations use the middle row. kernelIndex selects the expected values.
        /// </summary>
        private bool ThinningStentiford(Kernel kernel, int dataIndex, int kernelIndex)
        {
            byte[] kernelData = kernel.GetData();

            int[] indices = indicesStentiford[dataIndex];

            // A pixel is removed only if all three conditions hold. It must match the template, it
            // must not be an end point (so line tips are kept), and its connectivity number must
            // be Edge (so removing it does not split a structure).
            return MatchStentiford(kernelData[indices[0]], kernelData[indices[1]], kernelData[indices[2]], kernelIndex) && IsEndPoint(kernel) == false &&
                GetConnectivityNumber(kernel) == ConnectivityNumber.Edge;
        }

        private bool MatchStentiford(byte a, byte b, byte c, int kernelIndex)
        {
            int[] matcher = kernelsStentiford[kernelIndex];

            return a == matcher[0] && b == matcher[1] && c == matcher[2];
        }
    }
}
