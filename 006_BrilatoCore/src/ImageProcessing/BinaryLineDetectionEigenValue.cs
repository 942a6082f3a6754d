/*
 * Marks line-like pixels. For each non-background pixel far enough from the image border to fit
 * the kernel window inside the execution region, a breadth-first search within that window
 * collects the connected foreground pixels and sums their coordinate moments. The smaller
 * eigenvalue of their covariance matrix then measures how far they spread across a line. Each
 * collected pixel keeps the smallest such value over all windows in a per-instance buffer, and a
 * final pass sets pixels below Threshold to foreground in a target first filled with background.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Brilato.Core.ImageProcessing
{
    public class BinaryLineDetectionEigenValue : BinaryKernelTask
    {
        /// <summary>
        /// The eight neighbour offsets in row-major order, center excluded; they seed each search
        /// and are expanded for window cells away from the window edge.
        /// </summary>
        protected static readonly PixelInfo[] AllNeighbours = new PixelInfo[]
        {
            new PixelInfo { X = -1, Y = -1 }, new PixelInfo { X = 0, Y = -1 }, new PixelInfo { X = 1, Y = -1 },
            new PixelInfo { X = -1, Y = 0 }, new PixelInfo { X = 1, Y = 0 },
            new PixelInfo { X = -1, Y = 1 }, new PixelInfo { X = 0, Y = 1 }, new PixelInfo { X = 1, Y = 1 }
        };

        /// <summary>
        /// Buffer containing the smallest eigenvalue for each resulting line pixel from multiple kernels.
        /// </summary>
        private float[] smallEigenvalueBuffer;

        /// <summary>
        /// Neighbours to expand, keyed by a cell offset divided by the kernel radius with integer
        /// division, which gives -1 or 1 only on the window edge. Edge cells get the five
        /// neighbours that stay inside the window, corner cells get none and interior cells get all
        /// eight. Example with radius 2: offset (-2, 1) gives key (-1, 0), so only neighbours with
        /// X of 0 or 1 are added.
        /// </summary>
        private Dictionary<Point, PixelInfo[]> neighboursToCheck = new Dictionary<Point, PixelInfo[]>()
        {
            {new Point(-1, -1), new PixelInfo[0] },
            {
              new Point(-1, 0),
              new PixelInfo[5]
              {
              new PixelInfo { X = 0, Y = -1 }, new PixelInfo { X = 1, Y = -1 }, new PixelInfo { X = 1, Y = 0 },
                new PixelInfo { X = 0, Y = 1 }, new PixelInfo { X = 1, Y = 1 }
              }
            },
            {new Point(-1, 1),  new PixelInfo[0] },
            {
              new Point(0, -1),
              new PixelInfo[5]
              {
                new PixelInfo { X = -1, Y = 0 }, new PixelInfo { X = -1, Y = 1 }, new PixelInfo { X = 0, Y = 1 },
                new PixelInfo { X = 1, Y = 0 }, new PixelInfo { X = 1, Y = 1 }
              }
            },
            {new Point(0, 0), BinaryLineDetectionEigenValue.AllNeighbours },
            {
                new Point(0, 1),
                new PixelInfo[5]
                {
                    new PixelInfo { X = -1, Y = -1 }, new PixelInfo { X = -1, Y = 0 }, new PixelInfo { X = 0, Y = -1 },
                    new PixelInfo { X = 1, Y = -1 }, new PixelInfo { X = 1, Y = 0 }
                }
            },
            {
                new Point(1, -1),
                new PixelInfo[0]
            },
            {
                new Point(1, 0),
                new PixelInfo[5]
                {
                    new PixelInfo { X = -1, Y = -1 }, new PixelInfo { X = -1, Y = 0 }, new PixelInfo { X = -1, Y = 1 },
                    new PixelInfo { X = 0, Y = -1 }, new PixelInfo { X = 0, Y = 1 }
                }
            },
            { new Point(1, 1), new PixelInfo[0] }
        };

        /// <summary>
        /// Pixels whose smallest eigenvalue falls below this become foreground. Three pixels in a
        /// row give 0 and are kept. A 2x2 block gives variances of 0.25 and no covariance, so its
        /// value is 0.25 and it is dropped.
        /// </summary>
        public float Threshold { get; set; } = 0.125f;


        /// <summary>
        /// The buffer is sized once here but indexed as y * width + x with the width passed to
        /// Execute, so images must have these dimensions.
        /// </summary>
        public BinaryLineDetectionEigenValue(int width, int height)
        {
            smallEigenvalueBuffer = new float[width * height];
        }

        /// <summary>
        /// An offset relative to a base pixel; Pointer turns it into the address base + Y * stride
        /// + X.
        /// </summary>
        protected struct PixelInfo
        {
            public int X { get; internal set; }
            public int Y { get; internal set; }

            public unsafe byte* Pointer(byte* originalPointer, int stride)
            {
                return originalPointer + (Y * stride + X);
            }

            public override string ToString()
            {
                return string.Format("X = {0}; Y = {1}", this.X, this.Y);
            }
        }

        public unsafe override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            Queue<PixelInfo> queue = new Queue<PixelInfo>();
            ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;
            int kernelSize = kernel.Size;
            int kernelRadius = kernel.Radius;

            // Fill target image with background pixel values.
            FillImageData(targetImagePointer, GRAY_VALUE_BACKGROUND, stride * height);

            // Init line pixel db
            InitBuffer();

            // Keeps every window inside the image. With radius 2 and a region starting at 0,
            // scanning starts at column and row 2 and stops before width - 2 and height - 2.
            int xStart = Math.Max(kernelRadius, roi.Left);
            int yStart = Math.Max(kernelRadius, roi.Top);
            int xEnd = Math.Min(width - kernelRadius, roi.Right);
            int yEnd = Math.Min(height - kernelRadius, roi.Bottom);

            // Pointer to first pixel of the thread image rectangle to process.
            byte* ptrWorkingLine = executionInfo.GetStartPointer((byte*)sourceImagePointer.ToPointer(), stride);

            // ptrWorkingLine starts at the region's first pixel, so this skips the rows and
            // columns clamped off above.
            int kernelOffset = (yStart - roi.Top) * stride + (xStart - roi.Left);
            for (int y = yStart; y < yEnd; y++)
            {
                // Pointer to first pixel that is inside roi based on kernel [possible first pixel for kernel position].
                byte* ptrPixel = ptrWorkingLine + kernelOffset;

                for (int x = xStart; x < xEnd; x++)
                {
                    // The sums start out holding the center pixel, whose window coordinates are
                    // (radius, radius); all coordinates summed here run from 0 to size - 1.
                    double sumXX = kernelRadius * kernelRadius, sumYYY = kernelRadius * kernelRadius, sumXY = kernelRadius * kernelRadius, numberOfForegroundPixel = 1;
                    double sumX2 = kernelRadius, sumY2 = kernelRadius;

                    // Check if center pixel is foreground pixel (starting point)
                    if (*ptrPixel != BinaryImageTask.GRAY_VALUE_BACKGROUND)
                    {
                        // Clear kernel [for counting] and then set center pixel to 0 (not manipulated again while filling kernel).
                        kernel.Fill(BinaryImageTask.GRAY_VALUE_BACKGROUND);
                        // Marking the center foreground stops any neighbour from enqueueing it
                        // again.
                        kernel.SetAt(kernelRadius, kernelRadius, BinaryImageTask.GRAY_VALUE_FOREGROUND);

                        // Now enqueue the neighbours of central pixel and update kernel accordingly.
                        foreach (var item in AllNeighbours)
                        {
                            queue.Enqueue(item);
                            // Kernel cells act as counters. Each enqueue decrements a cell below
                            // its background fill, and the expansion below only enqueues cells
                            // still at that fill.
                            kernel.DecrementAt(item.X + kernelRadius, item.Y + kernelRadius);
                        }

                        // Do while there are still pixels that were marked in bfs to be checked.
                        while (queue.Count > 0)
                        {
                            // Get first element and remove it.
                            PixelInfo info = queue.Dequeue();

                            // Get pointer.
                            byte* ptrInfo = info.Pointer(ptrPixel, stride);

                            // Check if foreground or flag is still set in active kernel (might have changed by another predecessor)
                            if ((kernel.GetAt(info.X + kernelRadius, info.Y + kernelRadius) < 254) || (*ptrInfo != GRAY_VALUE_FOREGROUND))
                            {
                                // A dequeued cell is dropped when its kernel value is below 254 or
                                // its image pixel is not foreground. Decrementing it again keeps
                                // it from matching the background test used for enqueueing.
                                kernel.DecrementAt(info.X + kernelRadius, info.Y + kernelRadius);
                                continue;
                            }
                            else
                            {
                                // Add calculation.
                                numberOfForegroundPixel++;
                                // These accumulate the sums of x, y, x squared, y squared and x
                                // times y for the covariance below.
                                sumX2 += ((info.X + kernelRadius));
                                sumY2 += ((info.Y + kernelRadius));
                                sumXX += Math.Pow(info.X + kernelRadius, 2);
                                sumYYY += Math.Pow(info.Y + kernelRadius, 2);
                                sumXY += (info.X + kernelRadius) * (info.Y + kernelRadius);

                                // Set it to done in kernel (do not check it anymore).
                                kernel.SetAt(info.X + kernelRadius, info.Y + kernelRadius, BinaryImageTask.GRAY_VALUE_FOREGROUND);

                                // Enqeue all valid neighbors and update kernel accordingly.
                                foreach (var neighbour in neighboursToCheck[new Point(info.X/kernelRadius, info.Y/kernelRadius)])
                                {
                                    var newNeighbor = new PixelInfo() { X = neighbour.X + info.X, Y = neighbour.Y + info.Y };
                                    if (kernel.GetAt(newNeighbor.X + kernelRadius, newNeighbor.Y + kernelRadius) ==
                                      BinaryImageTask.GRAY_VALUE_BACKGROUND)
                                    {
                                        queue.Enqueue(newNeighbor);
                                        kernel.DecrementAt(newNeighbor.X + kernelRadius, newNeighbor.Y + kernelRadius);
                                    }
                                }
                            }
                        }

                        if (numberOfForegroundPixel != 0)
                        {
                            sumX2 /= numberOfForegroundPixel;
                            sumY2 /= numberOfForegroundPixel;
                            double expX2 = Math.Pow(sumX2, 2);
                            double expY2 = Math.Pow(sumY2, 2);

                            // Matrix: (sumXX,sumXY)(sumXY,sumYY).

                            double a = sumXX / numberOfForegroundPixel - expX2;
                            // a and d are the variances of x and y and b is their covariance. The
                            // smaller eigenvalue of [[a, b], [b, d]] computed next is 0 when the
                            // pixels are collinear, whatever the direction.
                            double b = sumXY / numberOfForegroundPixel - sumX2 * sumY2;
                            double d = sumYYY / numberOfForegroundPixel - expY2;

                            // Eigenvalues.
                            float current = (float)(0.5 * ((a + d) - Math.Sqrt(Math.Pow(a - d, 2) + 4 * Math.Pow(b, 2))));

                            // Cells set to foreground during the search, the center included, are
                            // mapped back to image coordinates.
                            byte[] kernelData = kernel.GetData();

                            // Now set the smallest eigenvalue in the current image buffer.
                            for (int i = 0; i < kernelData.Length; i++)
                            {
                                // If the foreground pixel lies inside the kernel.
                                if (kernelData[i] == BinaryImageTask.GRAY_VALUE_FOREGROUND)
                                {
                                    int column = i % kernelSize;
                                    int row = i / kernelSize;
                                    int xNew = x + column - kernelRadius;
                                    int yNew = y + row - kernelRadius;
                                    int index = yNew * width + xNew;

                                    // Keeping the minimum makes a pixel line-like if any window
                                    // containing it was line-like.
                                    if (current < smallEigenvalueBuffer[index])
                                    {
                                        smallEigenvalueBuffer[index] = current;
                                    }
                                }
                            }
                        }
                    }

                    ++ptrPixel;
                }

                ptrWorkingLine += stride;
            }

            // Mark all foreground pixel candidates as relevant.
            byte* ptrTargetLine = executionInfo.GetStartPointer((byte*)targetImagePointer.ToPointer(), stride);
            // Pixels never reached by a search keep float.MaxValue and stay background.
            for (int y = 0; y < roi.Height; ++y)
            {
                byte* ptrTargetPixel = ptrTargetLine;

                for (int x = 0; x < roi.Width; ++x)
                {
                    if (smallEigenvalueBuffer[(roi.Top + y) * width + roi.Left + x] < Threshold)
                    {
                        *ptrTargetPixel = BinaryImageTask.GRAY_VALUE_FOREGROUND;
                    }

                    ++ptrTargetPixel;
                }

                ptrTargetLine += stride;
            }
        }

        /// <summary>
        /// Returns the mean of s + j over a kernelSize-by-kernelSize grid, where s = start + i *
        /// offset and j runs from 0 to kernelSize - 1; sumOfX is the sum of j for one row. Example:
        /// start 0, offset 1, size 3 gives row totals 3, 6 and 9, so 18 / 9 = 2.
        /// </summary>
        protected static double CalculateCoordinateAverage(int start, int offset, int kernelSize)
        {
            int kernelSizeOneLess = kernelSize - 1;
            double sumOfX = (kernelSize / 2.0) * kernelSizeOneLess;
            double overAllValues = 0;

            for (int i = 0; i < kernelSize; i++)
            {
                overAllValues += ((start * kernelSize) + sumOfX);
                start += offset;
            }

            return overAllValues / (kernelSize * kernelSize);
        }

        /// <summary>
        /// Resetting to float.MaxValue lets the minimum in Execute start fresh and makes unreached
        /// pixels fail the Threshold test.
        /// </summary>
        protected void InitBuffer()
        {
            // Clear all slots to max value (for next thread calculation loop).
            for (int i = 0; i < smallEigenvalueBuffer.Length; i++)
            {
                smallEigenvalueBuffer[i] = float.MaxValue;
            }
        }
    }
}
