/*
 * Wraps Emgu CV morphology, corner detection and edge projection around the program's Image
 * objects and native camera buffers. The morphology methods build Mat headers straight over
 * existing pixel memory, either a locked bitmap's Scan0 or a buffer's MemoryPtr, using the owner's
 * stride. They then narrow source and destination to the same roi, so OpenCV writes directly into
 * the destination pixels inside roi. The feature-point and web-boundary methods crop a zone and
 * convert it to an owned 8-bit gray Mat. They analyse that copy and return positions in full-image
 * coordinates, disposing any Image they created themselves.
 */
using Brilato.Core.ImageProcessing;
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Emgu.CV.Features2D;
using Emgu.CV.CvEnum;
using Native;
using TubeContracts.Inspection.Buffers;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.TextInspection
{
    /// <summary>OpenCV algorithms for image processing</summary>
    public static class OCV
    {
        /// <summary>
        /// Replaces each roi pixel of dstImg with the minimum over a (2*radiusX+1) x (2*radiusY+1)
        /// rectangle of srcImg; for example radiusX=2, radiusY=1 gives a 5x3 kernel, and radius 0
        /// gives 1x1, which copies the roi unchanged. The channel count of both Mats comes from
        /// srcImg.IsGray, so dstImg must share srcImg's layout of 1 or 4 bytes per pixel. The
        /// Reflect101 | Isolated border mirrors pixels from inside the roi instead of reading image
        /// pixels outside it, so the result depends only on roi content.
        /// </summary>
        public static void Erode(Image srcImg, Image dstImg, int radiusX, int radiusY, Rectangle roi)
        {
            if (srcImg == null) throw new ArgumentNullException("srcImg");
            if (dstImg == null) throw new ArgumentNullException("dstImg");

            // The Mats only point at Scan0, so both bitmaps must stay locked until the using block
            // has disposed every Mat; only then are they unlocked.
            BitmapData srcData = srcImg.Lock();
            BitmapData dstData = dstImg.Lock();
            using (Mat src = new Mat(srcImg.Height, srcImg.Width, DepthType.Cv8U,
                srcImg.IsGray ? 1 : 4, srcData.Scan0, srcData.Stride))
            using (Mat srcToProcess = new Mat(src, roi))
            using (Mat dst = new Mat(dstImg.Height, dstImg.Width, DepthType.Cv8U,
                srcImg.IsGray ? 1 : 4, dstData.Scan0, dstData.Stride))
            using (Mat dstProcessed = new Mat(dst, roi))
            using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle, 
                new Size(radiusX * 2 + 1, radiusY * 2 + 1), new Point(-1, -1)))
                CvInvoke.Erode(srcToProcess, dstProcessed, element, new Point(-1, -1), 
                    1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(0, 0, 0));
            srcImg.Unlock(srcData);
            dstImg.Unlock(dstData);
        }

        /// <summary>
        /// Same wrapping as Erode, but each roi pixel becomes the maximum over the rectangle, so
        /// bright regions grow by radiusX horizontally and radiusY vertically.
        /// </summary>
        public static void Dilate(Image srcImg, Image dstImg, int radiusX, int radiusY, Rectangle roi)
        {
            if (srcImg == null) throw new ArgumentNullException("srcImg");
            if (dstImg == null) throw new ArgumentNullException("dstImg");

            BitmapData srcData = srcImg.Lock();
            BitmapData dstData = dstImg.Lock();
            using (Mat src = new Mat(srcImg.Height, srcImg.Width, DepthType.Cv8U,
                srcImg.IsGray ? 1 : 4, srcData.Scan0, srcData.Stride))
            using (Mat srcToProcess = new Mat(src, roi))
            using (Mat dst = new Mat(dstImg.Height, dstImg.Width, DepthType.Cv8U,
                srcImg.IsGray ? 1 : 4, dstData.Scan0, dstData.Stride))
            using (Mat dstProcessed = new Mat(dst, roi))
            using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
                new Size(radiusX * 2 + 1, radiusY * 2 + 1), new Point(-1, -1)))
                CvInvoke.Dilate(srcToProcess, dstProcessed, element, new Point(-1, -1), 
                    1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(255, 255, 255));
            srcImg.Unlock(srcData);
            dstImg.Unlock(dstData);
        }


        /// <summary>
        /// Native-buffer variant with no locking: the buffers' MemoryPtr must stay valid for the
        /// call. Each Mat takes its channel count from that buffer's BytesPerPixel. With
        /// bForceImageAs1BytePerPixel set, the channel count is 1 and each row spans Width bytes at
        /// the buffer's own stride.
        /// </summary>
        public static void Dilate(ExclusiveNativeBuffer srcImg, ExclusiveNativeBuffer dstImg, 
            int radiusX, int radiusY, Rectangle roi, bool bForceImageAs1BytePerPixel = false)
        {
            if (srcImg == null) throw new ArgumentNullException("srcImg");
            if (dstImg == null) throw new ArgumentNullException("dstImg");

            using (Mat src = new Mat(srcImg.Height, srcImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : srcImg.BytesPerPixel, srcImg.MemoryPtr, srcImg.Stride))
            using (Mat srcToProcess = new Mat(src, roi))
            using (Mat dst = new Mat(dstImg.Height, dstImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : dstImg.BytesPerPixel, dstImg.MemoryPtr, dstImg.Stride))
            using (Mat dstProcessed = new Mat(dst, roi))
            using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
                new Size(radiusX * 2 + 1, radiusY * 2 + 1), new Point(-1, -1)))
                CvInvoke.Dilate(srcToProcess, dstProcessed, element, new Point(-1, -1),
                    1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(255, 255, 255));
        }


        /// <summary>
        /// Buffer-based erosion, wrapped exactly like the buffer-based Dilate; roi must lie inside
        /// both buffers because the same rectangle cuts both Mats.
        /// </summary>
        public static void Erode(ExclusiveNativeBuffer srcImg, ExclusiveNativeBuffer dstImg,
            int radiusX, int radiusY, Rectangle roi, bool bForceImageAs1BytePerPixel = false)
        {
            if (srcImg == null) throw new ArgumentNullException("srcImg");
            if (dstImg == null) throw new ArgumentNullException("dstImg");

            using (Mat src = new Mat(srcImg.Height, srcImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : srcImg.BytesPerPixel, srcImg.MemoryPtr, srcImg.Stride))
            using (Mat srcToProcess = new Mat(src, roi))
            using (Mat dst = new Mat(dstImg.Height, dstImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : dstImg.BytesPerPixel, dstImg.MemoryPtr, dstImg.Stride))
            using (Mat dstProcessed = new Mat(dst, roi))
            using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
                new Size(radiusX * 2 + 1, radiusY * 2 + 1), new Point(-1, -1)))
                CvInvoke.Erode(srcToProcess, dstProcessed, element, new Point(-1, -1),
                    1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(0, 0, 0));
        }


        /// <summary>
        /// Opening: erosion then dilation with the same kernel, which removes bright specks smaller
        /// than the kernel while keeping larger bright shapes roughly their size.
        /// </summary>
        public static void Open(ExclusiveNativeBuffer srcImg, ExclusiveNativeBuffer dstImg,
            int radiusX, int radiusY, Rectangle roi, bool bForceImageAs1BytePerPixel = false)
        {
            if (srcImg == null) throw new ArgumentNullException("srcImg");
            if (dstImg == null) throw new ArgumentNullException("dstImg");

            using (Mat src = new Mat(srcImg.Height, srcImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : srcImg.BytesPerPixel, srcImg.MemoryPtr, srcImg.Stride))
            using (Mat srcToProcess = new Mat(src, roi))
            using (Mat dst = new Mat(dstImg.Height, dstImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : dstImg.BytesPerPixel, dstImg.MemoryPtr, dstImg.Stride))
            using (Mat dstProcessed = new Mat(dst, roi))
            using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
                new Size(radiusX * 2 + 1, radiusY * 2 + 1), new Point(-1, -1)))
                CvInvoke.MorphologyEx(srcToProcess, dstProcessed, MorphOp.Open, element,
                    new Point(-1, -1), 1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(0, 0, 0));
        }

        /// <summary>
        /// Closing: dilation then erosion with the same kernel, which fills dark holes and gaps
        /// smaller than the kernel.
        /// </summary>
        public static void Close(ExclusiveNativeBuffer srcImg, ExclusiveNativeBuffer dstImg, 
            int radiusX, int radiusY, Rectangle roi, bool bForceImageAs1BytePerPixel = false)
        {
            if (srcImg == null) throw new ArgumentNullException("srcImg");
            if (dstImg == null) throw new ArgumentNullException("dstImg");

            using (Mat src = new Mat(srcImg.Height, srcImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : srcImg.BytesPerPixel, srcImg.MemoryPtr, srcImg.Stride))
            using (Mat srcToProcess = new Mat(src, roi))
            using (Mat dst = new Mat(dstImg.Height, dstImg.Width, DepthType.Cv8U,
                bForceImageAs1BytePerPixel ? 1 : dstImg.BytesPerPixel, dstImg.MemoryPtr, dstImg.Stride))
            using (Mat dstProcessed = new Mat(dst, roi))
            using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
                new Size(radiusX * 2 + 1, radiusY * 2 + 1), new Point(-1, -1)))
                CvInvoke.MorphologyEx(srcToProcess, dstProcessed, MorphOp.Close, element,
                    new Point(-1, -1), 1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(0, 0, 0));
        }

        /// <summary>Find feature point, which can be used for precise registration of images.</summary>
        /// <param name="srcBuffer">Camera buffer that contains image</param>
        /// <param name="srcImg">Image, if not <b>null</b> source buffer is ignored</param>
        /// <param name="zoneRoi">Region of interest for detection</param>
        /// <returns>Feature point</returns>
        public static unsafe Point FindRegisterationFeaturePoint(IExclusiveNativeBuffer srcBuffer, Image srcImg, Rectangle zoneRoi)
        {
            // An Image is built from srcBuffer only when srcImg is null; only that self-made Image
            // is disposed at the end, never the caller's.
            Image srcImage = srcImg ?? new Image(srcBuffer);
            Image zoneImg = srcImage.Crop(zoneRoi, "zone area");
            Mat srcMat = null;
            BitmapData zoneData = zoneImg.Lock();
            // Cloning gives srcMat its own copy of the gray zone, because grayMat only points into
            // the locked bitmap.
            if (srcImage.IsGray)
                using (Mat grayMat = new Mat(zoneRoi.Height, zoneRoi.Width, DepthType.Cv8U, 1,
                    zoneData.Scan0, zoneData.Stride))
                    srcMat = grayMat.Clone();
            else
                using (Mat colorMat = new Mat(zoneRoi.Height, zoneRoi.Width, DepthType.Cv8U, 4,
                    zoneData.Scan0, zoneData.Stride))
                {
                    // The colour branch assumes 4 bytes per pixel in BGRA order and converts to a
                    // fresh single-channel Mat that owns its data.
                    srcMat = new Mat(zoneRoi.Height, zoneRoi.Width, DepthType.Cv8U, 1);
                    CvInvoke.CvtColor(colorMat, srcMat, ColorConversion.Bgra2Gray, 0);
                }
            // The gray Mat owns a copy of the zone bits, so the zone can be unlocked here
            // before detection reads it.
            zoneImg.Unlock(zoneData);

            // Shi-Tomasi detector
            int maxCorners = 10000;
            // Corners whose response is below 5% of the strongest one are dropped, and kept
            // corners are at least 10 pixels apart. Each corner is scored over a 3x3 block using
            // the minimum-eigenvalue measure, since the Harris detector is off and k is unused.
            double qualityLevel = 0.05;
            double minDistance = 10;
            int blockSize = 3;
            bool useHarrisDetector = false;
            double k = 0.04;
            using (GFTTDetector detector = new GFTTDetector(
                 maxCorners,
                 qualityLevel,
                 minDistance,
                 blockSize,
                 useHarrisDetector,
                 k))
            {
                // Keypoints come back with subpixel positions in zone coordinates.
                MKeyPoint[] points = detector.Detect(srcMat);
                using (Mat cornerMat = new Mat(zoneRoi.Height, zoneRoi.Width, DepthType.Cv8U, 1))
                {
                    // Painting each corner as 255 into a zeroed mask rounds it to the nearest
                    // pixel and merges duplicates; FindNonZero then lists them in row-major order.
                    // The y*Width+x indexing relies on the new single-channel Mat having a row
                    // step of exactly zoneRoi.Width bytes.
                    cornerMat.SetTo(new MCvScalar(0));
                    using (VectorOfPoint pnts = new VectorOfPoint())
                    {
                        int nIndex = 0;
                        byte* pDataMat = (byte*)cornerMat.DataPointer.ToPointer();
                        for (int i = 0; i < points.Length; i++)
                            pDataMat[(int)(points[i].Point.Y + 0.5) * zoneRoi.Width +
                                (int)(points[i].Point.X + 0.5)] = 255;
                        CvInvoke.FindNonZero(cornerMat, pnts);
                        // Picks the corner nearest the zone centre by Manhattan distance; ties
                        // keep the earlier one in row-major order. Example: zone 100x60 has centre
                        // (50,30); corner (48,35) scores 7 and (55,30) scores 5, so (55,30) is
                        // chosen and returned as (zoneRoi.X+55, zoneRoi.Y+30).
                        int centerX = zoneRoi.Width / 2, centerY = zoneRoi.Height / 2;
                        if (pnts.Size > 0)
                        {
                            int nDist = Int32.MaxValue;
                            for (int i = 0; i < pnts.Size; i++)
                            {
                                int nDistTmp = Math.Abs(centerX - pnts[i].X) + Math.Abs(centerY - pnts[i].Y);
                                if (nDistTmp < nDist)
                                {
                                    nDist = nDistTmp;
                                    nIndex = i;
                                }
                            }
                        }
                        // Releases the gray copy, the self-created Image and the cropped zone
                        // before returning.
                        srcMat?.Dispose();
                        srcMat = null;
                        if (srcImg == null)
                        {
                            srcImage?.Dispose();
                            srcImage = null;
                        }
                        zoneImg?.Dispose();
                        zoneImg = null;
                        // With no corner detected, the zone's top-left corner is returned instead.
                        return (pnts.Size > 0) ? new Point(zoneRoi.X + pnts[nIndex].X, zoneRoi.Y + pnts[nIndex].Y) :
                            new Point(zoneRoi.X, zoneRoi.Y);
                    }
                }
            }
        }

        /// <summary>Finds web boundary</summary>
        /// <param name="srcBuffer">Camera buffer that contains image</param>
        /// <param name="srcImg">Image, if not <b>null</b> source buffer is ignored</param>
        /// <param name="zoneRoi">Region of interest for detection</param>
        /// <param name="left">Web left boundary</param>
        /// <param name="right">Web right boundary</param>
        /// <param name="drawImage">For debugging purpuses: save image wiht drawn boudaries in this image</param>
        public static void FindWebBoundary(IExclusiveNativeBuffer srcBuffer, Image srcImg, 
            Rectangle zoneRoi, out int left, out int right, Image drawImage = null)
        {
            // Same zone extraction as FindRegisterationFeaturePoint: a gray copy of the cropped
            // zone that the rest of the method owns.
            Image srcImage = srcImg ?? new Image(srcBuffer);
            Image zoneImg = srcImage.Crop(zoneRoi, "zone area");
            Mat srcMat = null;
            BitmapData zoneData = zoneImg.Lock();
            if (srcImage.IsGray)
                using (Mat grayMat = new Mat(zoneRoi.Height, zoneRoi.Width, DepthType.Cv8U, 1, 
                    zoneData.Scan0, zoneData.Stride))
                    srcMat = grayMat.Clone();
            else
                using (Mat colorMat = new Mat(zoneRoi.Height, zoneRoi.Width, DepthType.Cv8U, 4,
                    zoneData.Scan0, zoneData.Stride))
                {
                    srcMat = new Mat(zoneRoi.Height, zoneRoi.Width, DepthType.Cv8U, 1);
                    CvInvoke.CvtColor(colorMat, srcMat, ColorConversion.Bgra2Gray, 0);
                }
            zoneImg.Unlock(zoneData);

            // An 11x11 kernel; opening then closing removes bright and then dark specks smaller
            // than about 11 pixels before gradients are taken.
            int radiusX = 5, radiusY = 5;
            using (Mat noiseOpenMat = new Mat())
            using (Mat noiseCloseMat = new Mat())
            using (Mat element = CvInvoke.GetStructuringElement(ElementShape.Rectangle,
                new Size(radiusX * 2 + 1, radiusY * 2 + 1), new Point(-1, -1)))
            {
                // Remove noise
                CvInvoke.MorphologyEx(srcMat, noiseOpenMat, MorphOp.Open, element,
                    new Point(-1, -1), 1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(0, 0, 0));
                CvInvoke.MorphologyEx(noiseOpenMat, noiseCloseMat, MorphOp.Close, element,
                    new Point(-1, -1), 1, BorderType.Reflect101 | BorderType.Isolated, new MCvScalar(0, 0, 0));
                using (Mat gradXMat = new Mat())
                using (Mat gradYMat = new Mat())
                using (Mat absGradXMat = new Mat())
                using (Mat absGradYMat = new Mat())
                using (Mat gradMat = new Mat())
                using (Mat threshMat = new Mat())
                {
                    int kSize = 3, scale = 1, delta = 0;
                    // Gradients are computed in signed 16-bit so negative derivatives survive.
                    // ConvertScaleAbs folds them to saturated 8-bit magnitudes, and AddWeighted
                    // averages the x and y magnitudes.
                    CvInvoke.Sobel(noiseCloseMat, gradXMat, DepthType.Cv16S, 1, 0, kSize, scale, delta, BorderType.Reflect101 | BorderType.Isolated);
                    CvInvoke.Sobel(noiseCloseMat, gradYMat, DepthType.Cv16S, 0, 1, kSize, scale, delta, BorderType.Reflect101 | BorderType.Isolated);
                    CvInvoke.ConvertScaleAbs(gradXMat, absGradXMat, 1, 0);
                    CvInvoke.ConvertScaleAbs(gradYMat, absGradYMat, 1, 0);
                    CvInvoke.AddWeighted(absGradXMat, 0.5, absGradYMat, 0.5, 0, gradMat, DepthType.Default);
                    // With Otsu the threshold argument 0 is ignored and the level is chosen from
                    // the histogram, giving a 0/255 edge mask.
                    CvInvoke.Threshold(gradMat, threshMat, 0, 255,
                        ThresholdType.Otsu | ThresholdType.Binary);

                    // Compute vertical projection (sum each column) of the thresholded filered gradient image.
                    using (VectorOfInt sumVec = new VectorOfInt())
                    {
                        // Each column sum is 255 times the number of edge pixels in that column.
                        CvInvoke.Reduce(threshMat, sumVec, ReduceDimension.SingleRow,
                            ReduceType.ReduceSum, DepthType.Cv32S);

                        // Find left/right union boundaries
                        int gripTipSensitivity = 2;
                        // A column counts as a full-height edge when it has more than Height-2
                        // edge pixels, and as an obstacle when it has more than 2. Example: Height
                        // 100 gives trailingEdgeLimit 98*255=24990, so only columns with 99 or 100
                        // edge pixels qualify.
                        int gripTipWidthLimit = gripTipSensitivity * 255;
                        int trailingEdgeLimit = (zoneRoi.Height - gripTipSensitivity) * 255;
                        int nLeft = 0;
                        // Scans from the left for the first full-height edge column, then walks
                        // over adjacent full-height columns and keeps the last, the inner side of
                        // a thick edge. If a column with a partial edge is met first, the scan
                        // stops and nLeft stays 0.
                        for (int i = 0; i < zoneRoi.Width; i++)
                        {
                            if (sumVec[i] > trailingEdgeLimit)
                            {
                                int j = i + 1;
                                while ((j < zoneRoi.Width) && (sumVec[j] > trailingEdgeLimit)) j++;
                                nLeft = j - 1;
                                break;
                            }
                            else if (sumVec[i] > gripTipWidthLimit) break;
                        }
                        // Mirror of the left scan from the right edge; the loop stops before
                        // column 0, and nRight stays Width-1 when nothing qualifies.
                        int nRight = zoneRoi.Width - 1;
                        for (int i = zoneRoi.Width - 1; i > 0; i--)
                        {
                            if (sumVec[i] > trailingEdgeLimit)
                            {
                                int j = i - 1;
                                while ((j > 0) && (sumVec[j] > trailingEdgeLimit)) j--;
                                nRight = j + 1;
                                break;
                            }
                            else if (sumVec[i] > gripTipWidthLimit) break;
                        }
                        // Zone-relative columns are shifted by zoneRoi.X into full-image
                        // coordinates.
                        left = zoneRoi.X + nLeft;
                        right = zoneRoi.X + nRight;
                        // drawImage is wrapped as 4 bytes per pixel with srcImage's width and
                        // height. The boundaries are drawn there as 3-pixel lines in BGRA colour
                        // (0,0,255,255), inside the zone sub-view.
                        if (drawImage != null)
                        {
                            BitmapData drawData = drawImage.Lock();
                            using (Mat colorMat = new Mat(srcImage.Height, srcImage.Width, DepthType.Cv8U, 4,
                                drawData.Scan0, drawData.Stride))
                            using (Mat zoneMat = new Mat(colorMat, zoneRoi))
                            {
                                MCvScalar color = new MCvScalar(0, 0, 255, 255);
                                CvInvoke.Line(zoneMat, new Point(nLeft, 0), new Point(nLeft, zoneRoi.Height), color, 3);
                                CvInvoke.Line(zoneMat, new Point(nRight, 0), new Point(nRight, zoneRoi.Height), color, 3);
                            }
                            drawImage.Unlock(drawData);
                        }
                    }
                    // Releases the gray copy, the self-created Image and the cropped zone.
                    srcMat?.Dispose();
                    srcMat = null;
                    if (srcImg == null)
                    {
                        srcImage?.Dispose();
                        srcImage = null;
                    }
                    zoneImg?.Dispose();
                    zoneImg = null;
                }
            }
        }
    }
}
