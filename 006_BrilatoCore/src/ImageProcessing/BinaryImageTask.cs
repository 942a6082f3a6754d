using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Base class for binary operations. The helpers assume one byte per pixel, with rows stride
    /// bytes apart.
    /// </summary>
    public abstract class BinaryImageTask : ImageTask
    {
        public const byte GRAY_VALUE_BACKGROUND = Constants.Background;
        public const byte GRAY_VALUE_FOREGROUND = Constants.Foreground;
        /// <summary>
        /// A 3x3 kernel with the four corners at 255 and the centre cross at 0. KernelCircle_3
        /// holds the same values.
        /// </summary>
        public static readonly byte[] KernelFill = new byte[]{
            255,
            0,
            255,
            0,
            0,
            0,
            255,
            0,
            255
        };

        public static readonly byte[] KernelCircle_3 = new byte[]{
            255,
            0,
            255,
            0,
            0,
            0,
            255,
            0,
            255
        };

        /// <summary>
        /// A 5x5 kernel with the corners cut off at 255 and a disc-like area of 0.
        /// </summary>
        public static readonly byte[] KernelCircle_5 = new byte[25]{
            255, 255, 0, 255, 255,
            255, 0, 0, 0, 255,
            0, 0, 0, 0, 0,
            255, 0, 0, 0, 255,
            255, 255, 0, 255, 255,
        };

        /// <summary>
        /// if sourceImagePointer == targetImagePointer, erode and dilate outputs image with own foreground pixel
        /// </summary>
        /// <param name="sourceImagePointer"></param>
        /// <param name="targetImagePointer"></param>
        /// <param name="stride"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="kernel"></param>
        /// <param name="grayValue"></param>
        protected unsafe void ErodeDilateSingleThread(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,
          int height, Kernel kernel, byte grayValue)
        {
            // The kernel is reused for every pixel, so a null kernel would fail only inside the
            // loop.
            if (kernel == null)
            {
                throw new ArgumentNullException("kernel");
            }


            // Get execution information.
            ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
            // The target starts as a full copy, so pixels outside the ROI and pixels that do not
            // change keep their source values.
            Rectangle roi = executionInfo.Roi;

            // Copy all image data from original image to target.
            CopyImageData(sourceImagePointer, targetImagePointer, stride * height);

            // Set pointer to first pixel of the thread image rectangle to process.
            byte* ptrLineSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer.ToPointer(), stride);
            byte* ptrLineDst = executionInfo.GetStartPointer((byte*)targetImagePointer.ToPointer(), stride);

            for (int y = roi.Top; y < roi.Bottom; ++y)
            {
                byte* ptrSrc = ptrLineSrc;
                byte* ptrDst = ptrLineDst;

                for (int x = roi.Left; x < roi.Right; ++x)
                {
                    // Erode: If first pixel is background -> none changes, second iteration loop 
                    // Dialate: If first pixel is foreground -> none changes, second iteration loop
                    if (*ptrSrc != grayValue)
                    {
                        // The neighbourhood is taken from the source, never from the target, so
                        // writes made in this loop do not feed back into later pixels.
                        SetKernelInfo(kernel, x, y, stride, width, height, new IntPtr(ptrSrc));

                        if (kernel.CheckColorConsideringBoundary(grayValue) == true)
                        {
                            *ptrDst = grayValue;
                        }
                    }

                    ++ptrSrc;
                    ++ptrDst;
                }

                ptrLineSrc += stride;
                ptrLineDst += stride;
            }

        }


        /// <summary>
        /// Parallel variant of the per-pixel erode/dilate. Rows run concurrently and each write
        /// goes only to its own pixel in the target.
        /// </summary>
        protected unsafe void ErodeDilate(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,
            int height, Kernel k, byte grayValue)
        {
            // Get execution information.
            ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;

            // Copy all image data from original image to target.
            CopyImageData(sourceImagePointer, targetImagePointer, stride * height);

            // Set pointer to first pixel of the thread image rectangle to process.
            byte* ptrLineSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer.ToPointer(), stride);
            byte* ptrLineDst = executionInfo.GetStartPointer((byte*)targetImagePointer.ToPointer(), stride);

            // Process in parallel by splitting image in horizontal lines.
            Parallel.For(roi.Top, roi.Bottom, y =>
            {
                int yStride = (y - roi.Top) * stride;
                byte* ptrSrc = ptrLineSrc + yStride;
                byte* ptrDst = ptrLineDst + yStride;

                // Every row gets its own Kernel because SetKernelInfo stores per-pixel state in
                // it. A kernel shared across rows would be overwritten concurrently.
                Kernel kernel = new Kernel(k.Size);

                // Process each pixel in line.
                for (int x = roi.Left; x < roi.Right; ++x)
                {
                    // Erode: If first pixel is background -> none changes, second iteration loop 
                    // Dialate: If first pixel is foreground -> none changes, second iteration loop
                    if (*ptrSrc != grayValue)
                    {
                        SetKernelInfo(kernel, x, y, stride, width, height, new IntPtr(ptrSrc));

                        if (kernel.CheckColorConsideringBoundary(grayValue) == true)
                        {
                            *ptrDst = grayValue;
                        }
                    }

                    ++ptrSrc;
                    ++ptrDst;
                }
            });
        }



        /// <summary>
        /// Separable box erode/dilate done in two passes. The horizontal pass reads the copy in the
        /// target and writes into the source. The vertical pass then reads the source and writes
        /// into the target, so the source is overwritten.
        /// </summary>
        protected unsafe void ErodeDilateSeparableFilter(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,
            int height, Kernel kernel, byte grayValue)
        {
            if (kernel == null)
            {
                throw new ArgumentNullException("kernel");
            }

            // Get execution information.
            ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;

            // For a kernel with Size 5 and Radius 2, each marked pixel spreads 2 cells to each
            // side. For Size 4 and Radius 2 it spreads 2 cells one way and 1 cell the other.
            int radiusLeftTop = kernel.Radius;
            int radiusRightBottom = kernel.Size - kernel.Radius - 1;

            // Copy all image data from original image to target.
            CopyImageData(sourceImagePointer, targetImagePointer, stride * height);


            // Image start pointers; the loops below add the absolute row and column offsets.
            byte* ptrLineSrc = (byte*)targetImagePointer.ToPointer();
            byte* ptrLineDst = (byte*)sourceImagePointer.ToPointer();

            // Horizontal pass, processed in parallel by lines.
            Parallel.For(roi.Top, roi.Bottom, y =>
            {
                int yStride = y * stride;
                byte* ptrSrc = ptrLineSrc + yStride + roi.Left;

                byte* ptrDst;

                int lastXend = roi.Left - 1;

                for (int x = roi.Left; x < roi.Right; ++x)
                {
                    // Erode: If first pixel is background -> none changes, second iteration loop 
                    // Dialate: If first pixel is foreground -> none changes, second iteration loop

                    if (*ptrSrc == grayValue)
                    {
                        // Each pixel that has grayValue paints the range [x - radiusRightBottom, x
                        // + radiusLeftTop]. lastXend skips cells that were already painted.
                        // Example with both radii 1: hits at x = 10 and x = 11 paint 9..11 and
                        // then only 12.
                        var xStart = Math.Max(lastXend + 1, x - radiusRightBottom);
                        lastXend = Math.Min(x + radiusLeftTop, roi.Right - 1);

                        ptrDst = ptrLineDst + yStride + xStart;
                        for (int cX = xStart; cX <= lastXend; ++cX)
                        {
                            (*ptrDst) = grayValue;

                            ++ptrDst;
                        }
                    }

                    ++ptrSrc;
                }
            });

            // The pointers are swapped so the vertical pass reads the result of the horizontal
            // pass.
            ptrLineSrc = (byte*)sourceImagePointer.ToPointer();
            ptrLineDst = (byte*)targetImagePointer.ToPointer();

            // Vertical pass, processed in parallel by columns.
            Parallel.For(roi.Left, roi.Right, x =>
            {
                byte* ptrSrc = ptrLineSrc + roi.Top * stride + x;

                int lastYend = roi.Top - 1;

                for (int y = roi.Top; y < roi.Bottom; ++y)
                {
                    if (*ptrSrc == grayValue)
                    {
                        // Same overlap skipping as the horizontal pass, applied along each column.
                        var yStart = Math.Max(lastYend + 1, y - radiusRightBottom);
                        lastYend = Math.Min(y + radiusLeftTop, roi.Bottom - 1);

                        byte* ptrDst = ptrLineDst + yStart * stride + x;
                        for (int cY = yStart; cY <= lastYend; ++cY)
                        {
                            (*ptrDst) = grayValue;

                            ptrDst += stride;
                        }
                    }

                    ptrSrc += stride;
                }
            });
        }


        /// <summary>
        /// Describes the part of the kernel window that lies inside the image. StartPointer is the
        /// image address of kernel cell (StartX, StartY), which is the centre moved back by
        /// (halfSize - first index) in each axis.
        /// </summary>
        private static unsafe void SetKernelInfo(Kernel kernel, int centerX, int centerY, int stride, int width, int height,
            IntPtr centerPointer)
        {
            int kernelHalfSize = kernel.Size / 2;
            int kernelIndexFirstX = kernel.ValidFirstExternalIndex(centerX);
            int kernelIndexFirstY = kernel.ValidFirstExternalIndex(centerY);
            int kernelIndexLastX = kernel.ValidLastExternalIndex(centerX, width);
            int kernelIndexLastY = kernel.ValidLastExternalIndex(centerY, height);

            int pointerOffsetX = kernelHalfSize - kernelIndexFirstX;
            int pointerOffsetY = kernelHalfSize - kernelIndexFirstY;

            DataInfo info = new DataInfo()
            {
                StartX = kernelIndexFirstX,
                StartY = kernelIndexFirstY,
                EndX = kernelIndexLastX,
                EndY = kernelIndexLastY,
                StartPointer = new IntPtr(((byte*)centerPointer.ToPointer()) - pointerOffsetX - pointerOffsetY * stride),
                ImageHeight = height,
                ImageWidth = width,
                Stride = stride
            };

            kernel.ExternalData = info;
        }

        /// <summary>
        /// Single-threaded variant with a structuring element. Each neighbourhood is read from the
        /// source, and `inverse` is the fill value for cells outside the image.
        /// </summary>
        protected unsafe void ErodeDilate(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,
            int height, Kernel kernel, Kernel structuringElement, byte grayValue, byte inverse)
        {
            if (kernel == null)
            {
                throw new ArgumentNullException("kernel");
            }

            // Get execution information.
            ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;

            // Copy all image data from original image to target.
            CopyImageData(sourceImagePointer, targetImagePointer, stride * height);

            // Set pointer to first pixel of the thread image rectangle to process.
            byte* ptrLineSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer.ToPointer(), stride);
            byte* ptrLineDst = executionInfo.GetStartPointer((byte*)targetImagePointer.ToPointer(), stride);

            for (int y = roi.Top; y < roi.Bottom; ++y)
            {
                byte* ptrSrc = ptrLineSrc;
                byte* ptrDst = ptrLineDst;

                for (int x = roi.Left; x < roi.Right; ++x)
                {
                    if (*ptrSrc != grayValue)
                    {
                        // The kernel is refilled from the source for each pixel, so results
                        // already written to the target do not affect neighbours.
                        kernel.FillColorOnBoundary(new IntPtr(ptrSrc), 1, x, y, stride, width, height, inverse);
                        *ptrDst = kernel.ErodeDilate(structuringElement, grayValue, inverse);
                    }

                    ++ptrSrc;
                    ++ptrDst;
                }

                ptrLineSrc += stride;
                ptrLineDst += stride;
            }
        }

        /// <summary>
        /// Checks the top, right, bottom and left borders in that order and returns the first
        /// background pixel found.
        /// </summary>
        protected unsafe Point? FindBackgroundPixelOnBorder(IntPtr sourceImagePointer, int stride, int width, int height)
        {
            ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;
            byte* ptrStart = executionInfo.GetStartPointer((byte*)sourceImagePointer.ToPointer(), stride);
            byte* ptrLine = ptrStart;

            // Top border.
            for (int x = roi.Left; x < roi.Right; x++)
            {
                if (ptrLine[x] == GRAY_VALUE_BACKGROUND)
                {
                    return new Point(x, 0);
                }
            }

            // Right border.
            int lastX = width - 1;
            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                if (ptrLine[lastX] == GRAY_VALUE_BACKGROUND)
                {
                    return new Point(lastX, y);
                }
                ptrLine += stride;
            }

            // Bottom border.
            int lastY = height - 1;
            ptrLine = ptrStart;
            ptrLine += stride * lastY;
            for (int x = roi.Left; x < roi.Right; x++)
            {
                if (ptrLine[x] == GRAY_VALUE_BACKGROUND)
                {
                    return new Point(x, lastY);
                }
            }

            // Left border.
            ptrLine = ptrStart;
            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                if (*ptrLine == GRAY_VALUE_BACKGROUND)
                {
                    return new Point(0, y);
                }
                ptrLine += stride;
            }

            // Returns null only when no border pixel checked is background.
            return null;
        }

        #region ConnectivityNumber

        public enum ConnectivityNumber
        {
            Isolated = 0,
            Edge = 1,
            Connecting = 2,
            Branching = 3,
            Crossing = 4,
            Interior = 5
        }

        /// <summary>
        /// Walks the eight neighbours in a ring (right, top-right, top, top-left, left,
        /// bottom-left, bottom, bottom-right) and counts changes relative to the centre. Changes
        /// come in pairs, so half the count is the connectivity number. Example: a single matching
        /// neighbour at index 5 gives changes at (5,2) and (8,5), so 2 / 2 = Edge.
        /// </summary>
        protected static ConnectivityNumber GetConnectivityNumber(Kernel kernel)
        {
            byte[] data = kernel.GetData();
            byte center = data[4];
            int connectionCount = 0;

            connectionCount += CheckConnectivity(center, data[5], data[2]);
            connectionCount += CheckConnectivity(center, data[2], data[1]);
            connectionCount += CheckConnectivity(center, data[1], data[0]);
            connectionCount += CheckConnectivity(center, data[0], data[3]);
            connectionCount += CheckConnectivity(center, data[3], data[6]);
            connectionCount += CheckConnectivity(center, data[6], data[7]);
            connectionCount += CheckConnectivity(center, data[7], data[8]);
            connectionCount += CheckConnectivity(center, data[8], data[5]);

            // No changes means all eight neighbours are on the same side relative to the centre.
            // data[0] then decides between Interior and Isolated.
            if (connectionCount == 0)
            {
                if (data[0] != 0xFF)
                    return ConnectivityNumber.Interior;
                else
                    return ConnectivityNumber.Isolated;
            }
            else
            {
                return (ConnectivityNumber)(connectionCount / 2);
            }
        }

        /// <summary>
        /// Returns 1 exactly when b and c differ and one of them equals a.
        /// </summary>
        protected static int CheckConnectivity(byte a, byte b, byte c)
        {
            if (((a != b) || (a == c)) && ((a == b) || (a != c)))
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        #endregion

        #region EndpointDetection

        /// <summary>
        /// A shared scratch buffer, so IsEndPointAdvanced must not run concurrently on the same
        /// instance.
        /// </summary>
        private Kernel foregroundIndices = new Kernel(3); // 3x3 kernel saving indices of white pixels for end and branching points.

        /// <summary>
        /// Checks if the center pixel of a given 3x3 Kernel is an end point by scanning the indices around as binary value.
        /// </summary>
        /// <param name="kernel">the input kernel</param>
        /// <returns>true if the center pixel is an endpoint</returns>
        protected bool IsEndPointAdvanced(Kernel kernel)
        {
            //Get the byte array of the 3x3 Kernel
            if (kernel == null) throw new ArgumentNullException("kernel");
            byte[] kernelData = kernel.GetData();
            byte[] outArray = foregroundIndices.GetData();

            // Go through the array and save the indices of the white pixels
            int foregroundIndicesCount = 0;
            // Slots left unused stay 255 and so never match an index pattern below.
            foregroundIndices.Fill(255);
            for (byte i = 0; i < 9; i++)
            {
                if (kernelData[i] == 0x00 && i != 4)
                {
                    outArray[foregroundIndicesCount++] = i;
                }
            }

            if (foregroundIndicesCount == 1)
            {
                return true;
            }
            else if (foregroundIndicesCount > 1 && foregroundIndicesCount <= 3) // more than 1 and max 3 white pixels
            {
                // Copy indices int array
                for (int i = 5; i < 8; i++)
                {
                    outArray[i - 1] = outArray[i];
                }

                // Go through the list of relevant indicies
                if (foregroundIndicesCount == 2)
                {

                    // Each pair is an edge cell together with a corner that touches it.
                    if ((outArray[0] == 0 && outArray[1] == 1)
                      || (outArray[0] == 2 && outArray[1] == 5)
                      || (outArray[0] == 7 && outArray[1] == 8)
                      || (outArray[0] == 3 && outArray[1] == 6)
                      || (outArray[0] == 1 && outArray[1] == 2)
                      || (outArray[0] == 5 && outArray[1] == 8)
                      || (outArray[0] == 6 && outArray[1] == 7)
                      || (outArray[0] == 0 && outArray[1] == 3))
                    {
                        return true;
                    }
                }

                // Each triple is a corner together with its two edge neighbours.
                if ((outArray[0] == 1 && outArray[1] == 2 && outArray[2] == 5)
                 || (outArray[0] == 5 && outArray[1] == 7 && outArray[2] == 8)
                 || (outArray[0] == 3 && outArray[1] == 6 && outArray[2] == 7)
                 || (outArray[0] == 0 && outArray[1] == 1 && outArray[2] == 3))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if the center pixel if a given 3x3 kernel (supplied as byte array) represents an endpoint.
        /// An endpoint is a pixel lying at the end of a thinned line. Seen in a 3x3 kernel, est four unique points around the center pixel are checked
        /// </summary>
        /// <param name="kernel">the 3x3 kernet</param>
        /// <returns>true if the center pixel is an endpoint</returns>
        protected static bool IsEndPoint(Kernel kernel)
        {
            if (kernel == null) throw new ArgumentNullException("kernel");

            byte[] data = kernel.GetData();
            int count = 0;

            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0x00)
                {
                    count++;
                }
            }

            return ((data[4] == 0x00 && count == 2));
        }


        /// <summary>
        /// Serves a point (X;Y) in input image, searches for the next (allowed max dinstance) foreground pixel, that lies on a virtual line connecting the two points. Replaces (X;Y) with the found pixel.
        /// </summary>
        /// <param name="X1">X coordinate of the first point</param>
        /// <param name="Y1">Y coordinate of the first point</param>
        /// <param name="X2">X coordinate of the second point</param>
        /// <param name="Y2">Y coordinate of the second point</param>
        /// <param name="allowedDistance">max distance the pixel can lay from staring point</param>
        /// <param name="imagePointer">The image source</param>
        /// <param name="stride">Stride of the image</param>
        /// <param name="width">Width of source image</param>
        /// <param name="height">Height of the source image</param>
        public static void GetClosestForegroundPixelToLine(ref int X1, ref int Y1, ref int X2, ref int Y2,
          int allowedDistance, IntPtr imagePointer, int stride, int width, int height)
        {

            var p1 = new Point(X1, Y1);
            var p2 = new Point(X2, Y2);

            var x = GetClosestForegroundPixel(p1, allowedDistance, imagePointer, stride, width, height);
            var y = GetClosestForegroundPixel(p2, allowedDistance, imagePointer, stride, width, height);


            X1 = x.X;
            Y1 = x.Y;
            X2 = y.X;
            Y2 = y.Y;

            // If both points snap to the same pixel, the line would collapse to a point. One end
            // is reset to its original coordinates, and the snapped end is the one nearer to the
            // shared pixel.
            if (x == y) // here no closest foreground pixel was found for a certain pixel e.g. when having long line with no branching. Instead of mapping the point to itself, take candidate with least distance to the other. 
            {
                if (GetEuclideanDistance(x, p2) < GetEuclideanDistance(x, p1))
                {
                    X1 = p1.X;
                    Y1 = p1.Y;
                }
                else
                {
                    X2 = p2.X;
                    Y2 = p2.Y;
                }

            }


        }

        /// <summary>
        /// Serves a point p, searches for the next (allowed max dinstance) foreground pixel, that lies on a virtual line connecting the two points.
        /// </summary>
        /// <param name="p">Starting point</param>
        /// <param name="allowedDistance">max distance the pixel can lay from staring point</param>
        /// <param name="imagePointer">The image source</param>
        /// <param name="stride">Stride of the image</param>
        /// <param name="width">Width of source image</param>
        /// <param name="height">Height of the source image</param>
        /// <returns>The neares point, or same as staring point if none was found</returns>
        protected static unsafe Point GetClosestForegroundPixel(Point p, int allowedDistance, IntPtr imagePointer, int stride, int width, int height)
        {

            Point closest = p;
            // The search window is clipped to the image, so pointers never leave the buffer.
            Rectangle validRectangle = GetValidRectangle(p, allowedDistance, new Rectangle(0, 0, width, height));
            // Starting above allowedDistance drops window corners that are farther than
            // allowedDistance. The strict comparison keeps the first pixel found, in row-major
            // order, when distances tie.
            double distance = allowedDistance + 1;

            // Go through the rectangle and map the point
            var lineOffset = imagePointer + stride * validRectangle.Top + validRectangle.Left;

            for (int y = validRectangle.Top; y < validRectangle.Bottom; y++)
            {
                byte* curr_c1 = (byte*)lineOffset.ToPointer();
                for (int x = validRectangle.Left; x < validRectangle.Right; x++)
                {
                    if (*curr_c1 == GRAY_VALUE_FOREGROUND)
                    {
                        var temp = new Point(x, y);
                        var temp_dist = GetEuclideanDistance(p, temp);

                        if (temp_dist < distance)
                        {

                            distance = temp_dist;
                            closest = temp;
                        }
                    }
                    ++curr_c1;
                }
                lineOffset += stride;

            }
            return closest;
        }
        #endregion

        [Flags]
        protected enum NeighborTriples
        {
            None = 0,
            Top = 1,
            Right = 2,
            Bottom = 4,
            Left = 8
        }

        /// <summary>
        /// One flood-fill step. Neighbours whose kernel cell is 0 and whose image value is 255 are
        /// pushed, then set to 0. The write marks them as visited, so each pixel is pushed at most
        /// once.
        /// </summary>
        protected static unsafe void WriteKernelDataAndPushForegroundPixel(Kernel kernel, Stack stack, byte* inputImagePointer,
         int x, int y, int stride, int width, int height, Rectangle roi)
        {
            int kernelHalfSize = kernel.Radius;
            int kernelIndexFirst = -kernelHalfSize;
            int kernelIndexLast = kernelHalfSize;

            byte[] data = kernel.GetData();

            // Get neighbours of foreground pixel and push them if they are foreground pixels as well (4-connectivity).
            for (int i = kernelIndexFirst; i <= kernelIndexLast; ++i)
            {
                for (int j = kernelIndexFirst; j <= kernelIndexLast; ++j)
                {
                    int xPos = x + j;
                    int yPos = y + i;

                    // Check for 4-connectivity (north, east, west, south -> pixel value changed from '-1' to '1').
                    if ((j == 0 && i == 0) ||
                      (xPos < roi.Left || xPos >= roi.Right || yPos < roi.Top || yPos >= roi.Bottom))
                    {
                        continue;
                    }


                    // Row-major index into a 3x3 kernel. Example: i = -1 and j = 1 give index 2.
                    int index = (i + 1) * 3 + (j + 1);
                    int pos = yPos * stride + xPos;
                    byte kernelValue = data[index];

                    if (kernelValue == 0)
                    {
                        byte* ptrTarget = &inputImagePointer[pos];
                        if (inputImagePointer[pos] == 255)
                        {
                            // Add pixel index to stack of to-be-processed-pixels.
                            stack.Push(new Point(xPos, yPos));
                        }

                        // Update pixel (and mark as used).
                        *ptrTarget = kernelValue;
                    }


                }
            }
        }



    }
}
