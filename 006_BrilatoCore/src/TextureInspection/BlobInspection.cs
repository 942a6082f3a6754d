using System;
using System.Collections.Generic;
using System.Threading;
using TubeContracts;
using TubeContracts.DataClasses;
using TubeContracts.Inspection.Buffers;
using System.Drawing.Imaging;
using System.Drawing;
using Brilato.Core.ImageProcessing;



#if !NUNIT_TESTFIXTURE
using NLog;
using PerformanceMonitoring;


#else
using ResultsUpdateEventArg = System.ComponentModel.CancelEventArgs;
using System.ComponentModel;
#endif

namespace Brilato.Core.TextureInspection
{
    #region Namespace imports
    using Native;

    using Image = Brilato.Core.ImageProcessing.Image;
    using TubeContracts.Configuration.Inspection;

    using Emgu.CV.Util;
    using Emgu.CV;
    using Emgu.CV.CvEnum;
    using Emgu.CV.Structure;
    using Brilato.Core.Inspection;
    #endregion

    //------------------------------------------------------------------------------------------------------------------------------------
    // Core/TextureInspection
    //------------------------------------------------------------------------------------------------------------------------------------
    #region BlobInspection
    //========================================================================================================================================
    /// <summary>
    ///     A Inspection class for blob-type anomalies.  Core/TextureInspection/BlobInspection.cs
    /// BlobInspection.Initialize()  
    ///     BlobInspection.DetectFeature() 
    ///         Segmentation.CorrectIlluminationAndSegmentReference()
    ///         BlobInspection.DrawOverlay()
    /// BlobInspection.CorrectIlluminationAndSegmentLive()  
    ///     ToGray                                                      means we start off by converting to grayscale
    ///     GaussianBlur()                                              optional
    ///     Morphology                                                  Background subtraction (top-hat / black-hat)
    ///     Threshold              
    /// BlobInspection.SuppressBackgroundDefects()
    ///     Bitwise And of live and preprocessed reference
    /// </summary>
    //========================================================================================================================================
    public partial class BlobInspection : Segmentation
    {
        #region Constants
        //--------------------------------------------------------------------------------------------------------------------------------
        private const byte edgeValue = 255;
        private const byte edgeValueNot = 0;
        #endregion
        #region Inner Types
        #endregion Inner Types
        #region Properties
        //--------------------------------------------------------------------------------------------------------------------------------
        /// <summary>
        ///     Gets the Blob Min area in pixels.
        /// </summary>
        ///     <remarks>
        ///     Blob min area in percentage of the detection box area
        /// </remarks>
        public int BlobMinAreaInPixels
        {
            get
            {
                return (int)((Settings.BlobSizeMin.Width * Settings.BlobSizeMin.Height) * Settings.BlobMinAreaInPercent / 100.0 + 0.5);
            }
        }
        //--------------------------------------------------------------------------------------------------------------------------------
        /// <summary>
        ///     Gets the Blob Max area in pixels.
        /// </summary>
        ///     <remarks>
        ///     Blob max area in percentage of the detection box area
        /// </remarks>
        public int BlobMaxAreaInPixels
        {
            get
            {
                return (int)((Settings.BlobSizeMax.Width * Settings.BlobSizeMax.Height) * Settings.BlobMaxAreaInPercent / 100.0 + 0.5);
            }
        }
        #endregion Properties
        #region Methods
        //--------------------------------------------------------------------------------------------------------------------------------
        public void Initialize(IExclusiveNativeBuffer srcBuffer, Image srcImg, System.Drawing.Rectangle textureRoi, WpfImage drawImage = null)
        {
            // Most of the Init op here; finds Texture Zone ROI and creates images
            base.Initialize(srcBuffer, srcImg, textureRoi, drawImage,false);

            TextureZoneImagePreprocessed = new Image(TextureZone.Width, TextureZone.Height, true, "m_textureZoneImagePreprocessed", fillWithBackground: false, transparentBackground: true);

            // Mat headers for multi type access
            BitmapData m_textureZonePreprocessed_BitData = TextureZoneImagePreprocessed.Lock();
            TextureZoneImagePreprocessed_mat = new Mat(TextureZone.Height, TextureZone.Width, DepthType.Cv8U, 1, m_textureZonePreprocessed_BitData.Scan0, m_textureZonePreprocessed_BitData.Stride);
            TextureZoneImagePreprocessed.Unlock(m_textureZonePreprocessed_BitData);

            if (m_InspectionSettings.SubsamplingIsEnabled)
            {
                TextureZoneImagePreprocessedDownsampled = new Image(TextureZoneDownsampled.Width, TextureZoneDownsampled.Height, true, "m_textureZoneImagePreprocessed", fillWithBackground: false, transparentBackground: true);

                m_textureZonePreprocessed_BitData = TextureZoneImagePreprocessedDownsampled.Lock();
                TextureZoneImagePreprocessedDownsampled_mat = new Mat(TextureZoneDownsampled.Height, TextureZoneDownsampled.Width, DepthType.Cv8U, 1, m_textureZonePreprocessed_BitData.Scan0, m_textureZonePreprocessed_BitData.Stride);
                TextureZoneImagePreprocessedDownsampled.Unlock(m_textureZonePreprocessed_BitData);

                TextureZoneImageLivePreprocessed = new Image(TextureZoneDownsampled.Width, TextureZoneDownsampled.Height, true, "m_textureZoneImageLivePreprocessed", fillWithBackground: false, transparentBackground: true);
                m_textureZonePreprocessed_BitData = TextureZoneImageLivePreprocessed.Lock();
                TextureZoneImageLivePreprocessed_mat = new Mat(TextureZoneDownsampled.Height, TextureZoneDownsampled.Width, DepthType.Cv8U, 1, m_textureZonePreprocessed_BitData.Scan0, m_textureZonePreprocessed_BitData.Stride);
                TextureZoneImageLivePreprocessed.Unlock(m_textureZonePreprocessed_BitData);
            }
            else
            {
                TextureZoneImageLivePreprocessed = new Image(TextureZone.Width, TextureZone.Height, true, "m_textureZoneImageLivePreprocessed", fillWithBackground: false, transparentBackground: true);

                m_textureZonePreprocessed_BitData = TextureZoneImageLivePreprocessed.Lock();
                TextureZoneImageLivePreprocessed_mat = new Mat(TextureZone.Height, TextureZone.Width, DepthType.Cv8U, 1, m_textureZonePreprocessed_BitData.Scan0, m_textureZonePreprocessed_BitData.Stride);
                TextureZoneImageLivePreprocessed.Unlock(m_textureZonePreprocessed_BitData);
            }

            DetectFeature();
            
            if (Settings.ApplyRegistrationAfterPreprocessing)
            {
                InitGridsRegistration(m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneImagePreprocessedDownsampled : TextureZoneImagePreprocessed, new System.Drawing.Size(Settings.RegistrationSearchRadius.Width / m_InspectionSettings.SubsamplingHorizontal, Settings.RegistrationSearchRadius.Height / m_InspectionSettings.SubsamplingVertical));
            }
            else
            {
                InitGridsRegistration(TextureZoneImage, Settings.RegistrationSearchRadius.ToGdiSize());
            }

            CleanUp(srcImg == null);
        }
        //--------------------------------------------------------------------------------------------------------------------------------
        protected override unsafe void DetectFeature()
        {
            //--------------------------------------------------------------------------------------------------------------------------------
            // Find blobs in the reference image
            CCLKeyPoint[] points = CorrectIlluminationAndSegmentReference();

            // Per selected blob we find a matching registration origin within the area of the associated grid
            TubeContracts.DataClasses.Size boxSize = Settings.RegistrationBoxSize;

            Mat integralImage = new Mat(TextureZone.Height, TextureZone.Width, DepthType.Cv8U, 1);
            try
            {
                integralImage.SetTo(new MCvScalar(0), mask: null);                        // black
                unsafe
                {
                    Byte* pixdata = (Byte*)integralImage.DataPointer;
                    foreach (CCLKeyPoint p in points)
                    {
                        pixdata[(int)(p.Box.Y + 0.5) * TextureZone.Width +
                                (int)(p.Box.X + 0.5)] = BlobInspection.edgeValue;
                    }
                }

                //frame windows by points rect using GridInfo; for increasing the registration correlation signal-to-noise
                for (int r = 0, r_i = 0; r < TextureZone.Height - boxSize.Height; r += Settings.GridSize.Height, r_i++)
                {
                    for (int c = 0, c_i = 0; c < TextureZone.Width - boxSize.Width; c += Settings.GridSize.Width, c_i++)
                    {
                        using (VectorOfPoint VectorOfPointsResult = new VectorOfPoint())
                        {
                            // Find closest background feature, to the center of the grid, return in VectorOfPointsResult

                            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(c, r,
                                                           Math.Min(Settings.GridSize.Width, TextureZone.Width - c),
                                                           Math.Min(Settings.GridSize.Height, TextureZone.Height - r));

                            using (Mat integralImage_wROI_mat = new Mat(integralImage, rect))// ref is faster
                            {
                                CvInvoke.FindNonZero(integralImage_wROI_mat, VectorOfPointsResult);
                                if (VectorOfPointsResult.Size > 0)
                                {
                                    // The best match is the one whose distance to the center is minimum
                                    int minDis = int.MaxValue;
                                    int indexFound = 0;
                                    for (int t = 0; t < VectorOfPointsResult.Size; t++)
                                    {
                                        int diff = Math.Abs(rect.Width / 2 - VectorOfPointsResult[t].X)
                                                 + Math.Abs(rect.Height / 2 - VectorOfPointsResult[t].Y);

                                        if (diff < minDis)
                                        {
                                            minDis = diff;
                                            indexFound = t;
                                        }
                                    }
                                    // Keep the registration box inside the texture zone
                                    m_gridInfo[r_i][c_i].SetRect(
                                        Math.Min(Math.Max(0, VectorOfPointsResult[indexFound].X + c), TextureZone.Width - boxSize.Width),
                                        Math.Min(Math.Max(0, VectorOfPointsResult[indexFound].Y + r), TextureZone.Height - boxSize.Height));
                                }
                            }
                        }
                    }
                }

                DrawOverlay(points);
            }
            finally
            {
                integralImage?.Dispose();
            }
        }
        //--------------------------------------------------------------------------------------------------------------------------------
        private void DrawOverlay(CCLKeyPoint[] corners)
        {
            if (Overlay != null)
            {
                Overlay.Lock();
                using (Mat newOverlay = new Mat(ReferenceImage.Height, ReferenceImage.Width, DepthType.Cv8U, 4, Overlay.Writeable.BackBuffer, Overlay.Stride))
                    using (Mat imgMat_roi = new Mat(newOverlay, TextureZone))
                    {
                        MCvScalar lineColor;
                        MCvScalar lineColor2;
                        MCvScalar lineColor_def;

                        if (imgMat_roi.NumberOfChannels == 4)
                        {
                            lineColor = new MCvScalar(0.0, 255.0, 0.0, 255);
                            lineColor2 = new MCvScalar(0.0, 128.0, 0.0, 255);
                            lineColor_def = new MCvScalar(255.0, 0.0, 0.0, 255);
                        }
                        else
                        {
                            lineColor = new MCvScalar(0.0, 255.0, 0.0);
                            lineColor2 = new MCvScalar(0.0, 128.0, 0.0);
                            lineColor_def = new MCvScalar(255.0, 0.0, 0.0);
                        }

                        for (int r = Settings.GridSize.Height; r < TextureZone.Height; r += Settings.GridSize.Height)
                        {
                            CvInvoke.Line(imgMat_roi, new System.Drawing.Point(0, r), new System.Drawing.Point(TextureZone.Width, r), lineColor, Segmentation.GridLineThickness);
                        }
                        for (int c = Settings.GridSize.Width; c < TextureZone.Width; c += Settings.GridSize.Width)
                        {
                            CvInvoke.Line(imgMat_roi, new System.Drawing.Point(c, 0), new System.Drawing.Point(c, TextureZone.Height), lineColor, Segmentation.GridLineThickness);
                        }

                        System.Drawing.Size regBoxSize = Settings.RegistrationBoxSize.ToGdiSize();

                        for (int r = 0; r < NumberOfGrids.Y; r++)
                        {
                            for (int c = 0; c < NumberOfGrids.X; c++)
                            {
                                if (m_gridInfo[r][c].RegBoxRect.X > -1)
                                {
                                    // remember that the feature point is at top-left corner of the registration rect
                                    CvInvoke.Rectangle(imgMat_roi, new System.Drawing.Rectangle(m_gridInfo[r][c].RegBoxRect, regBoxSize), lineColor_def, Segmentation.GridLineThickness);
                                }
                                else
                                {
                                    CvInvoke.Rectangle(imgMat_roi, new System.Drawing.Rectangle(c * Settings.GridSize.Width, r * Settings.GridSize.Height, Settings.GridSize.Width, Settings.GridSize.Height),
                                                        lineColor2, Segmentation.GridLineThickness);
                                }
                            }
                        }
                    }
                Overlay.Unlock();
  
            }
        }
        //--------------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Correct the illumination of the live texture zone and binarize it into the preprocessed live image
        /// </summary>
        public unsafe void CorrectIlluminationAndSegmentLive(IntPtr liveImagePtr, int liveImageStride, int liveImageWidth, int liveImageHeight, int noBytesPerPixel)
        {
            int m_elePixel = Settings.PreprocessingErosionDilationRadius * 2 + 1;
            int m_bias = Settings.BlobsLightTolerance;

            using (Mat ReferenceImage_mat = new Mat(liveImageHeight, liveImageWidth, DepthType.Cv8U, noBytesPerPixel, liveImagePtr, liveImageStride)) // Accepts signed stride
            using (Mat TextureZoneLiveImage_mat = new Mat(ReferenceImage_mat, m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneDownsampled : TextureZone))
            {
                var colwidth = TextureZoneLiveImage_mat.Width;
                var rowLength = TextureZoneLiveImage_mat.Height;
                Mat gray_roi;
                if (noBytesPerPixel != 1) //Live camera images are color
                {
                    gray_roi = new Mat(rowLength, colwidth, DepthType.Cv8U, 1);
                    CvInvoke.CvtColor(TextureZoneLiveImage_mat, gray_roi, Emgu.CV.CvEnum.ColorConversion.Bgra2Gray);
                }
                else
                {
                    gray_roi = TextureZoneLiveImage_mat;
                }
                Mat blured = null;
                Mat img_TopHat = new Mat(rowLength, colwidth, DepthType.Cv8U, 1);
                try
                {
                    // img_roi receives the thresholded texture zone
                    Mat img_roi = TextureZoneImageLivePreprocessed_mat;
                    if (Settings.BlurRadius > 0)
                    {
                        blured = new Mat();
                        CvInvoke.GaussianBlur(gray_roi, blured, new System.Drawing.Size(2 * Settings.BlurRadius + 1, 2 * Settings.BlurRadius + 1), 0, 0, BorderType.Default);
                    }
                    else
                    {
                        blured = gray_roi;
                    }
                    using (Mat kernel = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(m_elePixel, m_elePixel), new System.Drawing.Point(-1, -1)))
                    {
                        // Top-hat (black-hat for dark foreground) removes the uneven background illumination
                        CvInvoke.MorphologyEx(blured, img_TopHat, Settings.IsForegroundDarkOnBright ? MorphOp.Blackhat : MorphOp.Tophat, kernel, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar(0));
                    }
                    byte* srcPixels = (byte*)img_TopHat.DataPointer;
                    int tophatStep = img_TopHat.Step;
                    byte* destPixels = (byte*)img_roi.DataPointer;
                    int destStep = img_roi.Step;

                    for (int r = 0; r < rowLength; r++)
                    {
                        for (int c = 0; c < colwidth; c++)
                        {
                            destPixels[r * destStep + c] = srcPixels[r * tophatStep + c] > m_bias ? BlobInspection.edgeValue : BlobInspection.edgeValueNot;
                        }

                    }//..rows

                    using (Mat ReferenceImage_mat2 = new Mat(liveImageHeight, liveImageWidth, DepthType.Cv8U, noBytesPerPixel, liveImagePtr, liveImageStride))
                    using (Mat TextureZoneLiveImage_mat2 = new Mat(ReferenceImage_mat2, m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneDownsampled : TextureZone))
                    {
                        CvInvoke.CvtColor(img_roi, TextureZoneLiveImage_mat2, Emgu.CV.CvEnum.ColorConversion.Gray2Bgra);
                    }
                    gray_roi?.Dispose();
                    gray_roi = null;

                    if (Settings.BlurRadius > 0)
                    {
                        blured?.Dispose();
                        blured = null;
                    }
                }
                finally
                {
                    img_TopHat?.Dispose();
                }
            }
        }
        //--------------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Clean all the background impurities out.  This method is processed prior to doing Inspection.FindDefect
        /// </summary>
        public void SuppressBackgroundDefects(Image liveImage)
        {
            if (liveImage == null)
            {
                throw new System.ArgumentNullException("liveImage");
            }

            BitmapData liveImageBitData = liveImage.Lock();
            this.SuppressBackgroundDefects(liveImageBitData.Scan0, liveImageBitData.Stride, liveImageBitData.Width, liveImageBitData.Height, (liveImageBitData.PixelFormat == PixelFormat.Format8bppIndexed) ? 1 : 4);
            liveImage.Unlock(liveImageBitData);
        }
        //--------------------------------------------------------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------------------------------------------------------
        public void SuppressBackgroundDefects(ExclusiveNativeBuffer liveImage, bool bForceImageAs1BytePerPixel = false)
        {
            if (liveImage == null)
            {
                throw new ArgumentNullException("liveImage");
            }
            using (liveImage.CreateSnapShot(0, liveImage.Height))
            {
                this.SuppressBackgroundDefects(liveImage.MemoryPtr, liveImage.Stride, liveImage.ColumnsInUse, liveImage.RowsInUse, bForceImageAs1BytePerPixel ? 1 : liveImage.BytesPerPixel);
            }
        }

        /// <summary>
        /// Clean all the background impurities out.  This method is processed prior to doing Inspection.FindDefect
        ///     it masks the texture zone of the source image with the preprocessed reference texture zone
        /// </summary>
        public void SuppressBackgroundDefects(IntPtr srcImagePtr, int srcImageStride, int srcImageWidth, int srcImageHeight, int noBytesPerPixel)
        {
            using (Emgu.CV.Mat ReferenceImage_mat = new Emgu.CV.Mat(srcImageHeight, srcImageWidth, DepthType.Cv8U, noBytesPerPixel, srcImagePtr, srcImageStride))// Accepts signed stride
            using (Mat TextureZoneLiveImage_mat = new Mat(ReferenceImage_mat, this.m_InspectionSettings.SubsamplingIsEnabled ? this.TextureZoneDownsampled : this.TextureZone))
            {
                if (noBytesPerPixel == 1)
                {
                    CvInvoke.BitwiseAnd(TextureZoneLiveImage_mat,
                                        m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneImagePreprocessedDownsampled_mat
                                                                                  : TextureZoneImagePreprocessed_mat,
                                        TextureZoneLiveImage_mat, null);
                }
                else
                {
                    using (Mat m_textureZonePreprocessed_tmpmat = new Mat(TextureZoneLiveImage_mat.Height, TextureZoneLiveImage_mat.Width, DepthType.Cv8U, 4))
                    {
                        CvInvoke.CvtColor(m_InspectionSettings.SubsamplingIsEnabled ? TextureZoneImagePreprocessedDownsampled_mat : TextureZoneImagePreprocessed_mat, m_textureZonePreprocessed_tmpmat, Emgu.CV.CvEnum.ColorConversion.Gray2Bgra);
                        CvInvoke.BitwiseAnd(TextureZoneLiveImage_mat, m_textureZonePreprocessed_tmpmat, TextureZoneLiveImage_mat, null);
                    }
                }
            }
        }
        //--------------------------------------------------------------------------------------------------------------------------------




        #endregion Methods

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

    }   // BlobInspection
    #endregion

}           // Core/TextureInspection
