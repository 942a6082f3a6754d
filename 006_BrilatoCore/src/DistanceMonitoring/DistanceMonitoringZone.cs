/*
 * Measures one zone of a distance check by comparing a live image with a reference image inside a
 * rectangle taken from a reticle. A master zone is built from MeasurementData and creates the
 * MeasurementResult. A partner zone is built from a master: it shares the master's MeasurementData
 * and writes into the master's result object, so both ends of a two-reticle measurement report
 * together. Each zone runs either an edge-profile or an icon-based processing method; the method
 * is created when first needed and swapped when MeasurementData announces a change. Subclasses
 * implement DoMeasure, and GetFinalResult is the step that publishes a result back to
 * MeasurementData.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using JalbeNix.ServiceRegistry;
using ImageUI;
using Brilato.Core.DistanceMonitoring;
using Brilato.Core.GrayValueProfile;
using Brilato.Core.ImageProcessing;
using Native;
using Brilato.Core.SystemSettings;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.Measurement;
using TubeContracts.Inspection.Buffers;
using JalbeNix.Lanes;

namespace Brilato.Core.DistanceMonitoring
{
    public abstract class DistanceMonitoringZone : IDistanceMonitoringZone, IDisposable
    {
        /// <summary>
        /// Shared by a master and its partner, so settings read in either zone come from one
        /// object.
        /// </summary>
        protected MeasurementData measurementData;
        protected DistanceMonitoringZone partner;
        protected IProcessingMethod processingMethod;
        /// <summary>
        /// Both methods are cached. Init creates one of them, and SetProcessingMethod creates the
        /// other the first time it is selected. Switching back therefore reuses the earlier
        /// instance together with its state.
        /// </summary>
        protected ProcessingMethod1DProfile edgedBasedProcessing;
        protected ProcessingMethodIconBased iconBasedProcessing;
        /// <summary>
        /// In a partner zone this is the master's object, so errors and icon results from both
        /// zones land in one result.
        /// </summary>
        protected MeasurementResult result;
        protected IExclusiveNativeBuffer referenceImage;
        protected Rectangle roi;
        /// <summary>
        /// Set by ProcessProfile after every live evaluation, including failed ones, and cleared
        /// only by ResetHasMeasured.
        /// </summary>
        protected bool hasMeasured;
        public LaneImageMask LanesMask { get; private set; }
        public Rectangle Roi { get { return roi; } }
        public Rectangle PartnerRoi { get { return partner.roi; } }
        protected Stopwatch stopWatchMeasure = new Stopwatch();
        public abstract MeasurementResult DoMeasure(IExclusiveNativeBuffer liveImage, int registrationX, double resolution, double repeatHeightMM);
        /// <summary>
        /// A zone belongs to a multi-zone when ParentId &gt; 0. This decides which reticle index
        /// each constructor passes to Init.
        /// </summary>
        protected bool IsMultiZone { get { return measurementData.ParentId > 0; } }
        /// <summary>
        /// Builds the partner zone. It takes reticle 1 for a normal zone and reticle 0 for a
        /// multi-zone, the reverse of the master. With that index, Init adopts resultOfMaster as
        /// this zone's result.
        /// </summary>
        public DistanceMonitoringZone(DistanceMonitoringZone partner, IExclusiveNativeBuffer referenceImage, bool rotate, MeasurementResult resultOfMaster)
        {
            if (partner == null)
            {
                throw new ArgumentNullException("partner");
            }
            measurementData = partner.measurementData;
            this.referenceImage = CheckAlpha(referenceImage);
            Init(IsMultiZone ? 0 : 1, referenceImage, rotate, resultOfMaster);
        }
        /// <summary>
        /// Builds the master zone. It creates the shared result from the configured tolerances and
        /// the user's metric setting, and takes reticle 0, or reticle 1 in a multi-zone.
        /// </summary>
        public DistanceMonitoringZone(MeasurementData measurementData, IExclusiveNativeBuffer referenceImage, bool rotate)
        {
            var metric = (ServiceExtensions.Settings[SettingsType.UserIO] as IUserIOSettings).Metric;

            this.measurementData = measurementData ?? throw new ArgumentNullException("measurementData");
            // Registering the callback here keeps processingMethod in step when the method stored
            // in MeasurementData is changed later.
            this.measurementData.ProcessingMethodChangedAction = OnMeasurementDataProcessingMethodChanged;
            this.referenceImage = CheckAlpha(referenceImage);
            result = new MeasurementResult(measurementData.NegativeToleranceInMillimeter, measurementData.PositiveToleranceInMillimeter, metric);
            Init(IsMultiZone ? 1 : 0, referenceImage, rotate);
        }
        /// <summary>
        /// When Image.CheckAlpha reports true for the buffer, SetAlpha writes 0 over Stride*Height
        /// bytes in place. The caller's buffer is therefore changed, and the same buffer is
        /// returned.
        /// </summary>
        private static IExclusiveNativeBuffer CheckAlpha(IExclusiveNativeBuffer buf)
        {
            if (Brilato.Core.ImageProcessing.Image.CheckAlpha(buf.MemoryPtr))
            {
                Brilato.Core.ImageProcessing.Image.SetAlpha(buf.MemoryPtr, buf.Stride * buf.Height, 0);
            }
            return buf;
        }
        public int ParentID
        {
            get
            {
                return measurementData.ParentId;
            }
        }
        public bool IsEdgeProfileMethod
        {
            get
            {
                return processingMethod is ProcessingMethod1DProfile;
            }
        }
        public bool IsSingleZone
        {
            get
            {
                // A zone is single when it has fewer than two reticles. HasPartner is the
                // negation, so a zone with two reticles reports a partner even while the partner
                // field is null.
                return measurementData.Reticles.Count < 2;
            }
        }
        public bool HasPartner
        {
            get
            {
                return IsSingleZone == false;
            }
        }
        public bool IsRepeatLengthMonitor
        {
            get
            {
                // A repeat-length monitor is a single vertical reticle. It also makes
                // GetFinalResult format values as absolute, without a sign.
                return measurementData != null && IsSingleZone && measurementData.IsVertical;
            }
        }
        public int Id
        {
            get
            {
                return measurementData.Id;
            }
        }
        /// <summary>
        /// The result of DoMeasure is discarded here; only the state DoMeasure leaves behind
        /// matters for the first run.
        /// </summary>
        public virtual void ReMeasureFirstRun(ExclusiveNativeBuffer liveImage, int registrationX /* Inputregistrationdata */, double resolution, double repeatHeightMM)
        {
            DoMeasure(liveImage, registrationX /* Inputregistrationdata */, resolution, repeatHeightMM);
        }
        public virtual MeasurementResult ReMeasureFinalRun(ExclusiveNativeBuffer liveImage, int registrationX /* Inputregistrationdata */, double resolution, double repeatHeightMM)
        {
            return DoMeasure(liveImage, registrationX /* Inputregistrationdata */, resolution, repeatHeightMM);
        }
        public virtual void ResetHasMeasured()
        {
            hasMeasured = false;
        }
        protected MeasurementResult GetFinalResult()
        {
            // Publishes Failed and the display text to MeasurementData first, then builds the CSV
            // line on the result.
            measurementData.SetResult(result.Failed, result.ToDisplayString(IsRepeatLengthMonitor));
            result.CreateCsvString(measurementData.Id, IsRepeatLengthMonitor);
            return result;
        }
        /// <summary>
        /// Processes this zone's reference as the non-partner side. The partner's reference is
        /// processed as the partner side only when a partner exists and the first step returned
        /// true; the last outcome is returned.
        /// </summary>
        public bool ProcessReferenceImageProfiles()
        {
            var p = partner;
            var result = ProcessReferenceImageProfile(false);
            if (p != null && result)
            {
                result = partner.ProcessReferenceImageProfile(true);
            }
            return result;
        }
        public bool ProcessReferenceImageProfile(bool isPartner)
        {
            ProcessingMethodParameters parameters = new ProcessingMethodParameters
            {
                ReferenceImage = referenceImage,
                IsPartner = isPartner,
                EdgeBasedEvaluationMode = measurementData.EvaluationMode,
                Roi = roi,
                EdgeBasedEdgeThreshold = measurementData.EdgeThreshold,
                isVertical = measurementData.Orientation == MeasurementOrientation.Vertical,
                ZoneID = measurementData.Id
            };
            // The error output is dropped; only the boolean reaches the caller.
            return processingMethod.ProcessReference(parameters, out var error);
        }
        /// <summary>
        /// Returns the reference gray-value profile for any buffer. It uses the partner's method
        /// when isPartner is set and a partner exists, otherwise this zone's. It returns null
        /// unless this zone is edge-based. The outcome of ProcessReference is ignored, so the
        /// profile is whatever the method holds afterwards.
        /// </summary>
        public GrayValueProfile1D ProcessReferenceImageProfile(IExclusiveNativeBuffer referenceImage, bool isPartner)
        {
            if (!IsEdgeProfileMethod)
            {
                return null;
            }
            ProcessingMethodParameters parameters = new ProcessingMethodParameters
            {
                ReferenceImage = referenceImage,
                IsPartner = isPartner,
                EdgeBasedEvaluationMode = measurementData.EvaluationMode,
                isVertical = measurementData.Orientation == MeasurementOrientation.Vertical,
                EdgeBasedEdgeThreshold = measurementData.EdgeThreshold
            };
            DistanceMonitoringZone zone = isPartner && partner != null ? partner : this;
            zone.processingMethod.ProcessReference(parameters, out var error);
            return (zone.processingMethod as ProcessingMethod1DProfile).ReferenceImageProfile;
        }
        /// <summary>
        /// Runs the live evaluation with parameters from spec, with search sizes converted to
        /// pixels at the given resolution. Its error always overwrites result.MeasurementError, so
        /// with a shared result the zone processed last decides the error.
        /// </summary>
        protected bool ProcessProfile(IExclusiveNativeBuffer liveImage, bool isPartner, MeasurementData spec, Rectangle roi, double resolution)
        {
            if (spec == null)
            {
                throw new ArgumentNullException("spec");
            }
            ProcessingMethodParameters parameters = new ProcessingMethodParameters
            {
                ReferenceImage = referenceImage,
                LiveImage = liveImage,
                IsPartner = isPartner,
                EdgeBasedEvaluationMode = spec.EvaluationMode,
                Roi = roi,
                isVertical = spec.Orientation == MeasurementOrientation.Vertical,
                SearchSize = new Size(spec.IconBasedRegistrationSearchSizeXInPixel(resolution), spec.IconBasedRegistrationSearchSizeYInPixel(resolution)),
                EdgeBasedEdgeThreshold = spec.EdgeThreshold,
                ZoneID = spec.Id,
                MinimumRegistrationQuality = spec.IconBasedMinimumRegistrationQualityPercentage
            };
            bool result = processingMethod.ProcessLive(parameters, out var error);
            this.result.MeasurementError = error;
            // Icon results go into separate slots for the partner and the own side, so a shared
            // result keeps both ends.
            if (processingMethod is ProcessingMethodIconBased)
            {
                if (isPartner)
                {
                    this.result.IconBasedMeasurementResultOfPartner = (processingMethod as ProcessingMethodIconBased).Result;
                }
                else
                {
                    this.result.IconBasedMeasurementResult = (processingMethod as ProcessingMethodIconBased).Result;
                }
            }
            hasMeasured = true;
            return result;
        }
        /// <summary>
        /// Derives the ROI from the chosen reticle: centered, optionally mirrored, then clamped to
        /// the reference image. It then creates the processing method for that ROI and a lane mask.
        /// </summary>
        protected void Init(int reticleIndex, IExclusiveNativeBuffer referenceImage, bool rotate, MeasurementResult resultOfMaster = null)
        {
            bool isVertical = measurementData.Orientation == MeasurementOrientation.Vertical;
            // Create a rectangle object out of the reticle object
            IReticleData reticleFormatable = measurementData.ReticlesGeneric[reticleIndex];
            roi = RectangleFromReticle(reticleFormatable, referenceImage, rotate);
            // This is true exactly for the index the partner constructor passes (0 in a
            // multi-zone, 1 otherwise). A master keeps the result created in its constructor.
            if (((IsMultiZone && reticleIndex == 0) || (!IsMultiZone && reticleIndex == 1)))
            {
                result = resultOfMaster;
            }
            // Only one of the two methods is created. If the method is switched later,
            // the other method is created on demand.
            if (measurementData.ProcessingMethod == DistanceMonitoringProcessingMethod.EdgeBased)
            {
                edgedBasedProcessing = new ProcessingMethod1DProfile(roi, isVertical, false);
            }
            else
            {
                iconBasedProcessing = new ProcessingMethodIconBased(roi);
            }
            SetProcessingMethod(measurementData.ProcessingMethod);

            // Create lane image mask
            Rectangle maskRoi = roi;
            // With a partner set, the mask covers both ROIs. For example, (10,10,20,20) and
            // (100,10,20,20) unite to (10,10,110,20).
            if (HasPartner && partner != null)
            {
                maskRoi = Rectangle.Union(roi, partner.Roi);
            }
            LanesMask = MaskExtensions.ImageMaskFromRectangle(maskRoi);
        }

        /// <summary>
        /// Saves the ROI of a buffer as a PNG named from the prefix, the zone id and 0 or 1 for
        /// master or partner. With inflate, the ROI grows that many pixels per side and is clipped
        /// to the buffer. Any exception inside the try is swallowed.
        /// </summary>
        private static void DebugSaveRoiOfImage(IExclusiveNativeBuffer buffer, Rectangle roi, bool isPartner, int zoneID, string prefix, int inflate = 0)
        {
            if (buffer == null) return;
            try
            {
                string basePath = @"C:\NYCAMDebug\DistanceMonitoringImages";
                var bufferAsImage = new Brilato.Core.ImageProcessing.Image(buffer, false);
                if (inflate > 0)
                {
                    roi.Inflate(inflate, inflate);
                    roi.Intersect(new Rectangle(0, 0, buffer.ColumnsInUse, buffer.RowsInUse));
                }
                var roiOfImage = bufferAsImage.Crop(roi, "temp");
                if (!System.IO.Directory.Exists(basePath))
                {
                    System.IO.Directory.CreateDirectory(basePath);
                }
                var i = (isPartner) ? 1 : 0;
                roiOfImage.Save(System.IO.Path.Combine(basePath, $"{prefix}{zoneID}-{i}.png"));
                bufferAsImage.Dispose();
                roiOfImage.Dispose();
            }
            catch
            {
            }
        }
        private void OnMeasurementDataProcessingMethodChanged(DistanceMonitoringProcessingMethod method)
        {
            SetProcessingMethod(method);
        }
        /// <summary>
        /// Icon-based is chosen only for IconBased; every other value selects edge-based. A missing
        /// instance is created with the current roi.
        /// </summary>
        private void SetProcessingMethod(DistanceMonitoringProcessingMethod method)
        {
            if (method == DistanceMonitoringProcessingMethod.IconBased)
            {
                if (iconBasedProcessing == null)
                {
                    iconBasedProcessing = new ProcessingMethodIconBased(roi);
                }
                processingMethod = iconBasedProcessing;
            }
            else
            {
                if (edgedBasedProcessing == null)
                {
                    edgedBasedProcessing = new ProcessingMethod1DProfile(roi, measurementData.Orientation == MeasurementOrientation.Vertical, false);
                }
                processingMethod = edgedBasedProcessing;
            }
        }
        /// <summary>
        /// Centers the processing area on the reticle location: location (100,50) with area 40x20
        /// gives (80,40,40,20). With odd sizes, integer division drops the half pixel.
        /// </summary>
        private static Rectangle RectangleFromReticle(IReticleData reticle)
        {
            int x = reticle.Location.X - reticle.ProcessingAreaWidth / 2;
            int y = reticle.Location.Y - reticle.ProcessingAreaHeight / 2;
            int width = reticle.ProcessingAreaWidth;
            int height = reticle.ProcessingAreaHeight;
            return new Rectangle(x, y, width, height);
        }
        /// <summary>
        /// Rotation mirrors both axes like a 180-degree turn. With 1000 columns, X 80 and width 40
        /// become X 880.
        /// </summary>
        private static Rectangle RectangleFromReticle(IReticleData reticle, IExclusiveNativeBuffer buffer, bool rotate)
        {
            Rectangle r = RectangleFromReticle(reticle);
            if (!rotate || buffer == null)
            {
                return ValidRectangle(r, buffer);
            }
            return ValidRectangle(new Rectangle(buffer.ColumnsInUse - r.Left - r.Width, buffer.RowsInUse - r.Top - r.Height, r.Width, r.Height), buffer);
        }
        /// <summary>
        /// Clamps the rectangle to the buffer's used area. X -5 with width 20 becomes X 0 with
        /// width 15.
        /// </summary>
        private static Rectangle ValidRectangle(Rectangle r, IExclusiveNativeBuffer buffer)
        {
            return Rectangle.FromLTRB(Math.Max(0, r.Left), Math.Max(0, r.Top), Math.Min(buffer.ColumnsInUse, r.Right), Math.Min(buffer.RowsInUse, r.Bottom));
        }
        /// <summary>
        /// Shifts the ROI horizontally by the registration offset and clips it to the live image.
        /// With no overlap, Intersect leaves Rectangle.Empty.
        /// </summary>
        internal Rectangle GetRoiForLiveImage(int registrationX, IExclusiveNativeBuffer liveImage)
        {
            Rectangle rectangle = new Rectangle(roi.Left + registrationX, roi.Top, roi.Width, roi.Height);
            rectangle.Intersect(new Rectangle(0, 0, liveImage.ColumnsInUse, liveImage.RowsInUse));
            return rectangle;
        }
        #region IDisposable Support
        private bool m_Disposed; // To detect redundant calls
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Disposes the icon-based method only on a call from Dispose. Later calls return at once
        /// through m_Disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_Disposed) return;
            if (disposing)
            {
                if (iconBasedProcessing != null)
                {
                    iconBasedProcessing.Dispose();
                }
            }

            m_Disposed = true;
        }
        ~DistanceMonitoringZone()
        {
            Dispose(false);
        }
        #endregion
    }
}
