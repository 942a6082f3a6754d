/*
 * Applies a square neighbourhood filter. For each pixel of the region from GetExecutionInfo, the
 * kernel is filled with the surrounding source values. The assigned IKernelProcessor, such as the
 * minimum, maximum, mean or median processor, reduces them to one byte, which is written to the
 * target at the same position. Pixels whose whole neighbourhood lies inside the image use the
 * plain fill. The bands along the four borders use the mirrored fill, which also receives the
 * pixel position and image size. Gray images are one byte per pixel; otherwise each pixel is four
 * bytes and only its first three bytes are filtered, leaving the fourth target byte as it was.
 */
namespace Brilato.Core.ImageProcessing
{
    public class KernelProcessing : ImageKernelTaskxxx
    {
        public KernelProcessing()
        {
            kernel = new Kernel(3);
        }

        /// <summary>
        /// Selects the one-byte-per-pixel path; when false, pixels are treated as four bytes, of
        /// which only the first three are filtered.
        /// </summary>
        public bool IsGray { get; set; }

        /// <summary>
        /// Is called once for every filtered sample, so it must be set before Execute runs.
        /// </summary>
        public IKernelProcessor KernelProcessor { get; set; }

        /// <summary>
        /// Setting the size replaces the kernel with a new one, so it takes effect at the next
        /// Execute; the border bands are half of Size wide, rounded down.
        /// </summary>
        public int KernelSize
        {
            get
            {
                return kernel.Size;
            }

            set
            {
                kernel = new Kernel(value);
            }
        }

        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            bool isGray = IsGray;
            int strideRgb = stride;
            // Half the kernel size, rounded down, is the distance from a pixel to the edge of its
            // neighbourhood: size 5 gives 2, and size 4 also gives 2.
            int offset = kernel.Size / 2;
            IKernelProcessor kernelProcessor = KernelProcessor;

            ExecutionInfo info = GetExecutionInfo(width, height);
            System.Drawing.Rectangle roi = info.Roi;

            // The inner bounds stay offset pixels away from every image edge, so the plain fill
            // never leaves the image. Example: ROI (0,0,100,50) with size 5 gives inner rows 2 to
            // 47 and inner columns 2 to 97.
            int topInner = System.Math.Max(roi.Top, offset);
            int bottomInner = System.Math.Min(roi.Bottom, height - offset);
            int leftInner = System.Math.Max(roi.Left, offset);
            int rightInner = System.Math.Min(roi.Right, width - offset);

            // The outer bounds are the ROI clipped to the image; the bands between the inner and
            // outer bounds take the mirrored fill.
            int topOuter = System.Math.Max(roi.Top, 0);
            int bottomOuter = System.Math.Min(roi.Bottom, height);
            int leftOuter = System.Math.Max(roi.Left, 0);
            int rightOuter = System.Math.Min(roi.Right, width);

            // Both pointers start at the first inner row, because source and target rows share the
            // same stride.
            int indexTop = strideRgb * topInner;
            byte* sourceRowPtr = (byte*)sourceImagePointer + indexTop;
            byte* targetRowPtr = (byte*)targetImagePointer + indexTop;
            if (isGray)
            {
                for (int y = topInner; y < bottomInner; y++)
                {
                    for (int x = leftInner; x < rightInner; x++)
                    {
                        // A step of 1 passes adjacent bytes as adjacent pixels.
                        kernel.FillFromImage((nint)(sourceRowPtr + x), stride, 1);
                        targetRowPtr[x] = kernelProcessor.Process(kernel);
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                // Top band: rows from the clipped top up to offset, across the inner columns only;
                // the corners are filled by the column passes below.
                indexTop = strideRgb * topOuter;
                sourceRowPtr = (byte*)sourceImagePointer + indexTop;
                targetRowPtr = (byte*)targetImagePointer + indexTop;
                for (int y = topOuter; y < offset; y++)
                {
                    for (int x = leftInner; x < rightInner; x++)
                    {
                        kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + x), stride, 1, x, y, width, height);
                        targetRowPtr[x] = kernelProcessor.Process(kernel);
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                // Bottom band: rows from bottomInner to the clipped bottom, again across the inner
                // columns only.
                int indexBottom = strideRgb * bottomInner;
                sourceRowPtr = (byte*)sourceImagePointer + indexBottom;
                targetRowPtr = (byte*)targetImagePointer + indexBottom;
                for (int y = bottomInner; y < bottomOuter; y++)
                {
                    for (int x = leftInner; x < rightInner; x++)
                    {
                        kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + x), stride, 1, x, y, width, height);
                        targetRowPtr[x] = kernelProcessor.Process(kernel);
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                // Left band: columns before offset on every clipped row, so the left corners are
                // included here.
                indexTop = strideRgb * topOuter;
                sourceRowPtr = (byte*)sourceImagePointer + indexTop;
                targetRowPtr = (byte*)targetImagePointer + indexTop;
                for (int y = topOuter; y < bottomOuter; y++)
                {
                    for (int x = leftOuter; x < offset; x++)
                    {
                        kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + x), stride, 1, x, y, width, height);
                        targetRowPtr[x] = kernelProcessor.Process(kernel);
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                // Right band: columns from rightInner to the clipped right edge on every clipped
                // row, which fills the right corners.
                indexTop = strideRgb * topOuter;
                sourceRowPtr = (byte*)sourceImagePointer + indexTop;
                targetRowPtr = (byte*)targetImagePointer + indexTop;
                for (int y = topOuter; y < bottomOuter; y++)
                {
                    for (int x = rightInner; x < rightOuter; x++)
                    {
                        kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + x), stride, 1, x, y, width, height);
                        targetRowPtr[x] = kernelProcessor.Process(kernel);
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }
            }
            else
            {
                // Pixel columns converted to byte offsets at four bytes per pixel; x then steps by
                // 4, and c walks the first three bytes of each pixel.
                int leftInnerDivFour = leftInner * 4;
                int rightInnerDivFour = rightInner * 4;
                int leftOuterDivFour = leftOuter * 4;
                int rightOuterDivFour = rightOuter * 4;

                for (int y = topInner; y < bottomInner; y++)
                {
                    for (int x = leftInnerDivFour; x < rightInnerDivFour; x += 4)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int xc = x + c;
                            // A step of 4 is the byte distance between the same channel of
                            // neighbouring pixels.
                            kernel.FillFromImage((nint)(sourceRowPtr + xc), stride, 4);
                            targetRowPtr[xc] = kernelProcessor.Process(kernel);
                        }
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                indexTop = strideRgb * topOuter;
                sourceRowPtr = (byte*)sourceImagePointer + indexTop;
                targetRowPtr = (byte*)targetImagePointer + indexTop;
                for (int y = topOuter; y < offset; y++)
                {
                    // xPixel tracks the pixel column alongside the byte offset x, because the
                    // mirrored fill takes pixel coordinates.
                    for (int x = leftInnerDivFour, xPixel = leftInner; x < rightInnerDivFour; x += 4, xPixel++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int xc = x + c;
                            kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + xc), stride, 4, xPixel, y, width, height);
                            targetRowPtr[xc] = kernelProcessor.Process(kernel);
                        }
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                int indexBottom = strideRgb * bottomInner;
                sourceRowPtr = (byte*)sourceImagePointer + indexBottom;
                targetRowPtr = (byte*)targetImagePointer + indexBottom;
                for (int y = bottomInner; y < bottomOuter; y++)
                {
                    for (int x = leftInnerDivFour, xPixel = leftInner; x < rightInnerDivFour; x += 4, xPixel++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int xc = x + c;
                            kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + xc), stride, 4, xPixel, y, width, height);
                            targetRowPtr[xc] = kernelProcessor.Process(kernel);
                        }
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                indexTop = strideRgb * topOuter;
                sourceRowPtr = (byte*)sourceImagePointer + indexTop;
                targetRowPtr = (byte*)targetImagePointer + indexTop;
                for (int y = topOuter; y < bottomOuter; y++)
                {
                    // Left band for four-byte pixels: byte columns before leftInnerDivFour, on
                    // every clipped row.
                    for (int x = leftOuterDivFour, xPixel = 0; x < leftInnerDivFour; x += 4, xPixel++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int xc = x + c;
                            kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + xc), stride, 4, xPixel, y, width, height);
                            targetRowPtr[xc] = kernelProcessor.Process(kernel);
                        }
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }

                indexTop = strideRgb * topOuter;
                sourceRowPtr = (byte*)sourceImagePointer + indexTop;
                targetRowPtr = (byte*)targetImagePointer + indexTop;
                for (int y = topOuter; y < bottomOuter; y++)
                {
                    // Right band for four-byte pixels: from the right inner edge to the clipped
                    // right edge, on every clipped row.
                    for (int x = rightInnerDivFour, xPixel = rightInner; x < rightOuterDivFour; x += 4, xPixel++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int xc = x + c;
                            kernel.FillFromImageMirroredOnBoundary((nint)(sourceRowPtr + xc), stride, 4, xPixel, y, width, height);
                            targetRowPtr[xc] = kernelProcessor.Process(kernel);
                        }
                    }

                    sourceRowPtr += strideRgb;
                    targetRowPtr += strideRgb;
                }
            }
        }
    }
}
