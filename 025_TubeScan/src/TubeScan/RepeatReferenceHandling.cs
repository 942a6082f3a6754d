/*
 * Runs the reference-image side of each inspected repeat. When a new reference is requested, it
 * first detects label top, lanes, web edges and a matrix on the current snapshot, then takes the
 * reference image and may auto-place the registration zone. It then appends traversing-camera
 * reference sequences keyed on LED codes, rebuilds min/max tolerance images and inspection zones
 * when they are invalidated, and feeds or resets averaging. HandleReference is the entry point and
 * calls these steps in a fixed order, passing processThisRepeat through them; each step can only
 * turn it off. Generation writes into the shadow buffers of tsMemory and toggles them live only on
 * success, swapping lanes in and restoring them on failure.
 */
using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using NLog;
using Brilato.Core;
using Brilato.Core.DistanceMonitoring;
using Brilato.Core.ImageProcessing;
using Brilato.Core.Inspection;
using Brilato.Core.TextInspection;
using Brilato.Core.TextureInspection;
using JalbeNix.Lanes;
using JalbeNix.ServiceRegistry;
using PerformanceMonitoring;
using ServiceExtensions = JalbeNix.ServiceRegistry.ServiceExtensions;
using Image = Brilato.Core.ImageProcessing.Image;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.IO;
using TubeContracts.Serialization;
using TubeInterop;
using TubeRecorder;
using TubeSpeedAlgorithms;
using TubeTraverse;
using System.Runtime.ExceptionServices;
using System.Security;
using TubeContracts.Enums.Inspection;
using TubeResources;
using TubeAlgorithms;
using TubeScan.Inspection;
using Native;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;

namespace TubeScan
{
    /// <summary>
    /// Holds the per-run reference state: the lanes the live min/max images were built with, the
    /// LED-sequence progress and the last seen camera repeat offset. These persist across calls to
    /// HandleReference.
    /// </summary>
    internal class RepeatReferenceHandling
    {

        #region members
        /// <summary>
        /// Lanes that belong to the committed min/max images, set after a successful generation or
        /// by ReInitReferenceLanes.
        /// </summary>
        private ILane[] m_MinMaxImageLanes;
        private IWebLane[] m_MinMaxImageWebLanes;
        /// <summary>
        /// Bitmask of disabled lanes, derived from m_MinMaxImageLanes through GetDisabledLanesMask
        /// so the two stay consistent.
        /// </summary>
        private uint m_DisabledLanesMask;

        /// <summary>
        /// Set once SearchForLEDs finds the LED code inside a repeat; while set, no new search runs
        /// and each following repeat is appended to the sequence. It is cleared when a sequence
        /// completes or is discarded.
        /// </summary>
        private bool IsLedCodeWithinLinesRecentlyFound;
        /// <summary>
        /// Services are looked up once, when the instance is built; a registry entry of another
        /// type yields null through the as cast.
        /// </summary>
        private ICameraInfoService m_cameraInfoService = ServiceExtensions.Services[ServiceType.CAMERAINFO] as ICameraInfoService;
        private InspectionService m_InspectionService = ServiceExtensions.Services[ServiceType.INSPECTION] as InspectionService;

        private IReferenceImageProvider m_ReferenceImageService = ServiceExtensions.Services[ServiceType.REFERENCE_IMAGE_SERVICE] as IReferenceImageProvider;
        private IStatusMessageService m_StatusMessageService = ServiceExtensions.Services[ServiceType.STATUS] as IStatusMessageService;
        private DefectFileService m_DefectFileService = ServiceExtensions.Services[ServiceType.DEFECT_FILE_SERVICE] as DefectFileService;
        private IRollCounterWriteService m_RollCounter = ServiceExtensions.Services[ServiceType.ROLLCOUNTER] as IRollCounterWriteService;

        private RepeatRegistration m_RepeatRegistration;

        /// <summary>
        /// Times the min/max generation in GenerateMinMaxImages; the unit string and the 1E6 scale
        /// report it in microseconds.
        /// </summary>
        private PerformanceMonitoring.IMeasure m_GenerateMinMaxImagesReference = PerfMonService.GetMeasure((MeasureType)805438464, "GenerateMinMaxImagesRefernce", "µs", 1E6f, null, "NormalInspectionTask (Stripes Arrived)");

        private IStatisticsService m_StatisticsService = ServiceExtensions.Services[ServiceType.STATISTICS] as IStatisticsService;
        private SnapshotLaneService m_SnapshotLaneService = ServiceExtensions.Services[ServiceType.SNAPSHOTLANE_SERVICE] as SnapshotLaneService;
        private LaneService m_LaneService = ServiceExtensions.Services[ServiceType.LANE] as LaneService;
        private IStorageService m_StorageService = ServiceExtensions.Services[ServiceType.STORAGE] as IStorageService;
        private MeasurementSettings m_MeasurementSettings = (ServiceExtensions.Settings[SettingsType.Distance_Inspection_Measurement] as Brilato.Core.DistanceMonitoring.MeasurementSettings);
        private AveragingMinMaxCreator m_AveragingMinMaxCreator;
        private FeatureControl m_FeatureControl;
        private RepeatInspection m_RepeatInspection;

        /// <summary>
        /// Snapshot top line recorded at the first image of a LED sequence and passed on with every
        /// sequence event.
        /// </summary>
        private long sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat = 0;
        /// <summary>
        /// LED code offset returned by SearchForLEDs for the first image of the sequence.
        /// </summary>
        private int sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode = 0;
        /// <summary>
        /// Rows accumulated so far by AppendBufferContinuousSkip, passed by ref and grown with each
        /// appended image.
        /// </summary>
        private int sequence_RowsInUse = 0;

        #endregion

        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Resolved from the registry on every access rather than cached.
        /// </summary>
        private static IPerformanceMonitoringService PerfMonService => ServiceExtensions.Services[ServiceType.PERFORMANCE_MONITORING] as IPerformanceMonitoringService;

        public ILane[] MinMaxImageLanes => m_MinMaxImageLanes;
        public IWebLane[] MinMaxImagesWebLanes => m_MinMaxImageWebLanes;
        public uint DisabledLanesMask => m_DisabledLanesMask;


        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="RepeatReferenceHandling"/> class.
        /// </summary>
        public RepeatReferenceHandling(RepeatRegistration registration, RepeatInspection inspection, AveragingMinMaxCreator averagingCreator, FeatureControl featureControl)
        {
            // Collaborators are stored as given; the registration supplies the offsets and
            // precision used here, and the creator holds the averaging state.
            m_RepeatRegistration = registration;
            m_AveragingMinMaxCreator = averagingCreator;
            m_FeatureControl = featureControl;
            m_RepeatInspection = inspection;
        }
        #endregion

        /// <summary>
        /// Last CameraRepeatY seen while min/max images were valid; a different value from the
        /// reference service invalidates them. Starting at 0 means the first reference with a
        /// nonzero offset forces a rebuild.
        /// </summary>
        private int m_LastCameraRepeatY = 0;
        /// <summary>
        /// Steps run in this order: optional new reference, sequence capture, min/max rebuild,
        /// averaging, buffer readiness. processedLines may grow when the label top is corrected,
        /// and newReferenceImageInfo is the new reference or Empty.
        /// </summary>
        public void HandleReference(int repeatCounterTotal, ref long processedLines, ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot, RepeatSettings repeatSettings, ref bool processThisRepeat, out IReferenceRepeatInfo newReferenceImageInfo, StripeInfo[] stripeInfos)
        {
            // A reference is taken only when the service asks for one and the repeat has not
            // already been rejected upstream.
            if (((IReferenceImageService)m_ReferenceImageService).TakeNewReference && processThisRepeat)
            {
                CrashDiagnostic.Add("NewReference", string.Format("RepeatCounter: {0}", repeatCounterTotal));
                // The Started event is paired with Completed in the finally block, so listeners
                // see Completed even if detection or capture throws.
                m_ReferenceImageService.FireAutoMatrixChange(AutoMatrixState.Started);

                try
                {
                    // Runs before the capture because a label-top correction shifts the snapshot
                    // and advances processedLines, and the reference must be cut from the shifted
                    // data.
                    var autoMatrix = ExecuteAutoMatrix(ref processedLines, stripedBitmapRingBufferSnapshot, repeatSettings);

                    // The last two arguments bound the horizontal search for a registration
                    // feature. With a detected web they are the ROI edges ordered by Min and Max;
                    // otherwise they cover the whole snapshot width.
                    newReferenceImageInfo = TakeReferenceImage(repeatSettings, repeatCounterTotal, processedLines, stripedBitmapRingBufferSnapshot, ref processThisRepeat,
                        autoMatrix.WebDetected ? Math.Min(autoMatrix.Roi.Left, autoMatrix.Roi.Right) : 0,
                        autoMatrix.WebDetected ? Math.Max(autoMatrix.Roi.Left, autoMatrix.Roi.Right) : stripedBitmapRingBufferSnapshot.Width);

                    // Detection results are stored only on a real reference; the filled info also
                    // replaces repeatSettings.ReferenceImageInfo, which later steps read.
                    if (!newReferenceImageInfo.IsEmpty)
                    {
                        newReferenceImageInfo.HasAutoMatrix = autoMatrix.HasAutoMatrix;
                        newReferenceImageInfo.LabelTopDetected = autoMatrix.LabelTopDetected;
                        newReferenceImageInfo.LanesDetected = autoMatrix.LanesDetected;
                        newReferenceImageInfo.AutoMatrixRoi = autoMatrix.Roi;
                        newReferenceImageInfo.WebDetected = autoMatrix.WebDetected;
                        repeatSettings.ReferenceImageInfo = newReferenceImageInfo;
                    }
                }
                finally
                {
                    m_ReferenceImageService.FireAutoMatrixChange(AutoMatrixState.Completed);
                }
            }
            else
                newReferenceImageInfo = ReferenceRepeatInfo.Empty;

            // Called on every repeat; it does nothing unless a sequence is requested, and the flag
            // keeps a repeat used for a single reference out of the sequence.
            TakeReferenceImageSequence(stripedBitmapRingBufferSnapshot, repeatSettings, !newReferenceImageInfo.IsEmpty);

            // Generation may clear processThisRepeat, so it runs before averaging; MinMaxReady
            // comes last so a repeat is processed only on live buffers of the expected size.
            GenerateMinMaxImages(repeatSettings, repeatCounterTotal, ref processThisRepeat);
            processThisRepeat = HandleAveraging(repeatSettings, stripedBitmapRingBufferSnapshot, processThisRepeat, !newReferenceImageInfo.IsEmpty, stripeInfos);
            processThisRepeat = MinMaxReady(repeatSettings, processThisRepeat);
        }

        /// <summary>
        /// Returns the flags for matrix, lanes, label top and web plus the ROI used. All false with
        /// an empty rectangle means nothing ran or detection returned null.
        /// </summary>
        private (bool HasAutoMatrix, bool LanesDetected, bool LabelTopDetected, bool WebDetected, Rectangle Roi) ExecuteAutoMatrix(ref long processedLines, ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot, RepeatSettings repeatSettings)
        {
            var webViewingSettings = repeatSettings[SettingsType.Web_Viewing] as IWebViewingSettings;
            var autoMatrixSettings = repeatSettings[SettingsType.AutoMatrixDetectionSystem_1] as IZoneProcessingAutoMatrixDetectionSystemSettings;
            var camJobSettings = repeatSettings[SettingsType.Scan_Mode] as IScanModeInspectionSetting;

            bool hasAutoMatrix = false;
            bool lanesDetected = false;
            bool labelTopDetected = false;
            bool webDetected = false;

            // Read before a new reference replaces it; its flags decide which detections repeat.
            IReferenceRepeatInfo previousInfo = ((IReferenceImageService)m_ReferenceImageService).ReferenceImageInfo;
            // Each detection needs its setting enabled. On the first reference, when the previous
            // info is empty, all of them run. After that, matrix and label top rerun only if they
            // succeeded before, while lanes and web rerun only if they failed before. Example: a
            // previous LanesDetected of true gives doLanes false, so the lane layout stays as it
            // is.
            bool doAutoMatrix = (previousInfo.IsEmpty || previousInfo.HasAutoMatrix) && autoMatrixSettings.Enabled;
            bool doLabelTop = (previousInfo.IsEmpty || previousInfo.LabelTopDetected) && autoMatrixSettings.LabelTopCorrectionEnabled;
            bool doLanes = (previousInfo.IsEmpty || !previousInfo.LanesDetected) && autoMatrixSettings.LaneDetectionEnabled;
            bool doWeb = (previousInfo.IsEmpty || !previousInfo.WebDetected) && autoMatrixSettings.WebDetectionEnabled;

            // Web detection alone does not start this block; when only doWeb is true the method
            // returns the all-false result.
            if (doLabelTop || doLanes || doAutoMatrix)
            {
                // A private copy of the snapshot for the detector, sized to the snapshot width and
                // rows in use.
                ExclusiveNativeBuffer singleRepeat = new ExclusiveNativeBuffer("ExecuteAutoMatrix", stripedBitmapRingBufferSnapshot.Width, stripedBitmapRingBufferSnapshot.RowsInUse, false, 4);
                FillBuffer(stripedBitmapRingBufferSnapshot, singleRepeat);

                // Default ROI: between the left and right inspection lane boundaries, over the
                // full repeat height.
                Rectangle roi = Rectangle.FromLTRB(
                    repeatSettings.Lanes.GetLeftInspectionLaneBoundary(),
                    0,
                    repeatSettings.Lanes.GetRightInspectionLaneBoundary(),
                    stripedBitmapRingBufferSnapshot.RowsInUse);

                if (doWeb)
                {
                    // Searches the whole used stripe width. A boundary at column 0 or at the last
                    // used column keeps the lane boundary on that side. Example: 4096 used pixels,
                    // first 0 and last 3800 give a ROI from the left lane boundary to 3800.
                    // webDetected is set whatever the result.
                    OCV.FindWebBoundary(stripedBitmapRingBufferSnapshot, null, new Rectangle(0, 0, camJobSettings.StripeWidthTotalNumberOfUsedPixels, stripedBitmapRingBufferSnapshot.RowsInUse), out int first, out int last, null);
                    roi = Rectangle.FromLTRB(first == 0 ? roi.Left : first, 0, last == camJobSettings.StripeWidthTotalNumberOfUsedPixels - 1 ? roi.Right : last, stripedBitmapRingBufferSnapshot.RowsInUse);
                    webDetected = true;
                }
                else if (previousInfo.WebDetected)
                {
                    roi = previousInfo.AutoMatrixRoi;
                }

                // When label top correction is requested, matrix detection is held back in this
                // first call because it must run on the shifted image in the second call below.
                var arguments = new nqZoneProcessing.AutoMatrixDetectionArguments()
                {
                    DoLabelTopCorrection = doLabelTop,
                    DoLaneDetection = doLanes,
                    DoAutoMatrix = doAutoMatrix && !doLabelTop,
                    SingleRepeat = singleRepeat,
                    Roi = roi,
                    Rotated = webViewingSettings.RotateLiveImage
                };
                nqZoneProcessing.AutoMatrixDetectionResult detectionResult = tsProductionData.Instance.ZoneProcessing.AutoMatrixDetectionCore(arguments);
                // A null result gives the all-false tuple, so HandleReference searches the full
                // width.
                if (detectionResult == null)
                    return (false, false, false, false, default(Rectangle));

                // The comparison with true also covers a missing value on the result.
                if (doLabelTop && detectionResult.LabelTopCorrectionSucceeded == true)
                {
                    int labelTop = detectionResult.LabelTopPosition;
                    // Shifts the snapshot so the label top becomes row 0. processedLines grows by
                    // the same count so line counting matches the shifted data.
                    stripedBitmapRingBufferSnapshot.Shift(labelTop);
                    processedLines += labelTop;
                    var registrationSettings = ServiceExtensions.Settings[SettingsType.Registration] as IRegistrationSettings;
                    // Written into the settings' current reference info; for example, a sample
                    // zone Y of 500 and a label top of 120 give CameraRepeatY 380.
                    repeatSettings.ReferenceImageInfo.CameraRepeatY = registrationSettings.RegistrationSampleZoneY - labelTop;
                    labelTopDetected = true;
                }

                if (doLanes && detectionResult.LaneDetectionSucceeded == true)
                {
                    TubeScanMain.Instance.Invoke(new Action(() =>
                    {
                        // The new divider positions are applied within the ROI bounds; the lane
                        // update goes through TubeScanMain.Instance.Invoke rather than being
                        // called directly.
                        m_LaneService.SetLanes(detectionResult.LaneDividerPositions, false, roi.Left, roi.Right);
                    }));
                    lanesDetected = true;
                }

                // Second pass, taken whenever both matrix and label top were requested, whether or
                // not the correction succeeded.
                if (doAutoMatrix && doLabelTop)
                {
                    // the label top was corrected, so search the matrix on the shifted image
                    FillBuffer(stripedBitmapRingBufferSnapshot, singleRepeat);
                    arguments = new nqZoneProcessing.AutoMatrixDetectionArguments()
                    {
                        DoLabelTopCorrection = false,
                        DoLaneDetection = false,
                        DoAutoMatrix = true,
                        SingleRepeat = singleRepeat,
                        Roi = roi,
                        Rotated = webViewingSettings.RotateLiveImage
                    };
                    detectionResult = tsProductionData.Instance.ZoneProcessing.AutoMatrixDetectionCore(arguments);
                    // A null result from the second pass counts as no matrix.
                    hasAutoMatrix = detectionResult?.HasAutoMatrix ?? false;
                }
                else
                    hasAutoMatrix = detectionResult.HasAutoMatrix;

                // Lane, label-top and web flags are ORed with the previous info, so an earlier
                // success carries over to the new reference; hasAutoMatrix reflects only this run.
                return (hasAutoMatrix, lanesDetected || previousInfo.LanesDetected, labelTopDetected || previousInfo.LabelTopDetected, webDetected || previousInfo.WebDetected, roi);
            }

            return (false, false, false, false, default(Rectangle));
        }

        /// <summary>
        /// Copies the snapshot into img by going through a Bitmap, which is disposed once img holds
        /// the data; each call overwrites img.
        /// </summary>
        public static void FillBuffer(IExclusiveNativeBuffer stripedBitmapRingBufferSnapshot, ExclusiveNativeBuffer img)
        {
            var bmp = stripedBitmapRingBufferSnapshot.ToBitmap();
            img.FromBitmap(bmp);
            bmp.Dispose();
        }

        #region resetSnapshot lanes for min/max

        /// <summary>
        /// Re-inits the reference lanes.
        /// </summary>
        public void ReInitReferenceLanes()
        {
            // Resets the min/max lanes to the current snapshot lanes and recomputes the disabled
            // mask from them.
            m_MinMaxImageLanes = m_SnapshotLaneService.SnapshotInspectionLanes;
            m_DisabledLanesMask = m_MinMaxImageLanes.GetDisabledLanesMask();
        }

        #endregion

        #region CreateDistanceMonitoringZones
        /// <summary>
        /// Does nothing when distance monitoring is off. Otherwise it builds zones from the
        /// measurement settings and the rotation flag, and hides defects in the distance monitoring
        /// results window.
        /// </summary>
        public void CreateDistanceMonitoringZones(MeasurementSettings measurement, IWebViewingSettings webViewing)
        {
            if (!DistanceMonitoring.Instance.Enabled) return;
            DistanceMonitoring.Instance.CreateZones(measurement, webViewing.RotateLiveImage);
            m_FeatureControl.DistanceMonitoring.ResultsWindow.HideDefects = true;
        }
        #endregion

        #region DiscardReferenceImageSequence
        public void DiscardReferenceImageSequence()
        {
            // Takes the lock shared through takeNewReferenceImageSequenceLockObject while it
            // resets the sequence state.
            lock (takeNewReferenceImageSequenceLockObject)
            {
                IsLedCodeWithinLinesRecentlyFound = false;
                // In continuous mode the sequence request stays on so a new sequence starts;
                // otherwise the request ends.
                tsTCProductionData.Instance.TakeNewReferenceImageSequence = tsTCProductionData.Instance.IsContinuousTakeNewReferenceImageSequence;
                tsTCProductionData.Instance.ResetReferenceImageSequenceLength();
                tsTCProductionData.Instance.ResetNumberOfReferenceImagesTakenSinceLastProgramReset();

                // Clearing these and the LED flag means the next sequence starts with a fresh LED
                // search and new top lines.
                sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat = 0;
                sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode = 0;
                sequence_RowsInUse = 0;
            }
        }
        #endregion
        /// <summary>
        /// Can only turn a processed repeat into a skipped one; a repeat already rejected stays
        /// rejected.
        /// </summary>
        private bool MinMaxReady(RepeatSettings repeatSettings, bool processThisRepeat)
        {
            if (processThisRepeat && !MinMaxAndInspectionZonesBuffersReady(repeatSettings))
                processThisRepeat = false;
            return processThisRepeat;

        }

        #region MinMaxAndInspectionZonesBuffersReady
        /// <summary>
        /// Both buffers must be ready. In fine mode the zone and downsampled feature map sizes must
        /// also equal the subsampled repeat size. Example: 2000 corrected lines with vertical
        /// subsampling 2 need 1000 rows, and a 4096-wide ring buffer with horizontal subsampling 4
        /// needs 1024 columns; integer division applies.
        /// </summary>
        private bool MinMaxAndInspectionZonesBuffersReady(RepeatSettings repeatSettings)
        {
            var inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
            var inspectionHeight = (repeatSettings[SettingsType.Image_Acquisition] as IImageAcquisitionSettings).CameraRepeatHeightCorrected_lines / inspectionSettings.SubsamplingVertical;
            var inspectionWidth = tsMemory.Instance.StripedBitmapRingBuffer.Width / inspectionSettings.SubsamplingHorizontal;
            if (!inspectionSettings.UseCoarseInspection)
            {
                return tsMemory.Instance.InspectionZonesBufferReady && tsMemory.Instance.MinMaxBufferReady &&
                    tsMemory.Instance.InspectionZones.RowsInUse == inspectionHeight &&
                    tsMemory.Instance.FeatureMapByteDownsampled.RowsInUse == inspectionHeight &&
                    tsMemory.Instance.InspectionZones.ColumnsInUse == inspectionWidth &&
                    tsMemory.Instance.FeatureMapByteDownsampled.ColumnsInUse == inspectionWidth;
            }
            // Coarse inspection only checks the ready flags, not the buffer sizes.
            return (tsMemory.Instance.InspectionZonesBufferReady && tsMemory.Instance.MinMaxBufferReady);
        }
        #endregion
        /// <summary>
        /// Resets or feeds the averaging min/max creator and returns the updated processThisRepeat.
        /// </summary>
        private bool HandleAveraging(RepeatSettings repeatSettings, ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot, bool processThisRepeat, bool newReferenceImageTaken, StripeInfo[] stripeInfos)
        {
            IInspectionSettings inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
            var registrationSettings = repeatSettings[SettingsType.Registration] as IRegistrationSettings;
            IAveragingSettings averagingSettings = repeatSettings[SettingsType.Averaging] as IAveragingSettings;

            // if we have to discard the reference repeat
            var avmmDiscardRefRepeat = averagingSettings.AutoDiscardReferenceRepeat && ((m_StatisticsService.AverageMachineSpeed_m_per_sec < 1.0 / 60) ||
               (!registrationSettings.DisableYSynchronisation && registrationSettings.EnableRegistrationFineTuning && averagingSettings.RegistrationPrecision > 0 && m_RepeatRegistration.CurrentFineRegistrationPrecision <= averagingSettings.RegistrationPrecision))
               || stripeInfos.Length != 0;

            // restart averaging
            if ((!processThisRepeat || !m_ReferenceImageService.TakeNewReference && newReferenceImageTaken) || avmmDiscardRefRepeat)
                m_AveragingMinMaxCreator.Reset(force: false);

            // if min/max creator is not ready, and no image was discarded (because it has been taken), and we have fine inspection
            if (processThisRepeat && !m_AveragingMinMaxCreator.Ready && repeatSettings.InspectionEnabled && inspectionSettings.UseFineInspection && averagingSettings.Active)
            {
                // A discarded repeat is neither averaged nor inspected while averaging is still
                // collecting.
                if (avmmDiscardRefRepeat)
                    processThisRepeat = false;
                else
                    processThisRepeat = m_AveragingMinMaxCreator.AddImage(repeatSettings, stripedBitmapRingBufferSnapshot, new Point(m_RepeatRegistration.Registration.RegX, 0));
            }
            return processThisRepeat;
        }

        #region GenerateMinMaxImages
        /// <summary>
        /// Generates the min max images.
        /// </summary>
        /// <param name="repeatSettings">The repeat settings.</param>
        private void GenerateMinMaxImages(RepeatSettings repeatSettings, int repeatCounterTotal, ref bool processThisRepeat)
        {
            // Rebuilds only when an inspection mode is on, the repeat is processed and a reference
            // exists.
            IInspectionSettings inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;

            if ((inspectionSettings.UseCoarseInspection || inspectionSettings.UseFineInspection) &&
                 processThisRepeat && m_ReferenceImageService.ReferenceImagePresent)
            {
                
                // A moved reference (a new CameraRepeatY) makes the current min/max images stale,
                // so they are invalidated and rebuilt below.
                if (m_ReferenceImageService.CameraRepeatY != m_LastCameraRepeatY)
                {
                    CrashDiagnostic.Add("ReferenceImageMoved");
                    m_LastCameraRepeatY = m_ReferenceImageService.CameraRepeatY;
                    m_InspectionService.InvalidateMinMaxImages();
                }

                // Generation runs only after an invalidation, not on every repeat.
                if (m_InspectionService.HaveMinMaxImagesBeenInvalidated())
                {
                    if (!GenerateMinMaxImages(repeatSettings))
                    {
                        // Invalidating again makes the next processed repeat retry, and this
                        // repeat is skipped.
                        m_InspectionService.InvalidateMinMaxImages();       // just to be sure
                        processThisRepeat = false;
                    }
                    else
                    {
                        CrashDiagnostic.Add("MinMaxGenerated", string.Format("RepeatCounter: {0}", repeatCounterTotal));
                        IReferenceRepeatInfo refInfo = repeatSettings.ReferenceImageInfo;
                        // An empty reference info returns true from generation without building
                        // anything, and no defect-file entry is written.
                        if (!refInfo.IsEmpty)
                        {
                            IScanModeInspectionSetting cameraSettings = repeatSettings[SettingsType.Scan_Mode] as IScanModeInspectionSetting;
                            // Records the reference with the processed lines, the repeat count,
                            // precision and the absolute reference line, which is
                            // LineNumberOfReferenceImage plus CameraRepeatY.
                            m_DefectFileService.AddReferenceEntry((ulong)m_StatisticsService.ProcessedLines,
                                    (ulong)repeatCounterTotal,
                                    refInfo.FineRegistrationPrecision,
                                    refInfo.CurrentSelection,
                                    (ulong)refInfo.LineNumberOfReferenceImage + (ulong)refInfo.CameraRepeatY,
                                    (ulong)refInfo.RepeatNumber, (uint)cameraSettings.StripeWidthTotalNumberOfUsedPixels);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// generates the min/max images for each repeat seperately , based on the detected initial reference image
        /// </summary>
        private bool GenerateMinMaxImages(RepeatSettings repeatSettings)
        {
            // False here makes the caller invalidate and skip the repeat.
            if (!repeatSettings.InspectionEnabled)
                return false;

            if (repeatSettings.ReferenceImageInfo.IsEmpty)
                return true;//the value of this parameter does not matter further on!

            // Started is raised before the build, and Finished is raised at the end on both the
            // success and failure paths.
            MinMaxGenerationStarted?.Invoke();

            IInspectionSettings inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
            IWebViewingSettings webViewingSettings = repeatSettings[SettingsType.Web_Viewing] as IWebViewingSettings;
            var measureSettings = m_MeasurementSettings;

            // The selected reference is copied, subsampled by the inspection factors, into
            // mReferenceClone, which both the coarse and fine generators read.
            ExclusiveNativeBuffer.CloneData(
                repeatSettings.ReferenceImageInfo.CurrentSelection,
                tsMemory.Instance.mReferenceClone,
                inspectionSettings.SubsamplingHorizontal, inspectionSettings.SubsamplingVertical);

            CreateDistanceMonitoringZones(measureSettings, webViewingSettings);

            m_AveragingMinMaxCreator.GenerateMinMaxImages(repeatSettings);
            // The current lanes are backed up and the snapshot lanes installed, so generation uses
            // the snapshot lanes and a failure can put the old ones back.
            var PreviousRepeatsLanes = repeatSettings.Lanes;
            var PreviousRepeatsWebLanes = repeatSettings.WebLanes;
            var PreviousRepeatsDisabledLanesMask = repeatSettings.DisabledLanesMask;
            repeatSettings.WebLanes = m_SnapshotLaneService.SnapshotWebLanes;
            repeatSettings.Lanes = m_SnapshotLaneService.SnapshotInspectionLanes;
            repeatSettings.DisabledLanesMask = repeatSettings.Lanes.GetDisabledLanesMask();


            m_GenerateMinMaxImagesReference.StartMeasure();

            // When coarse and fine are both enabled, the coarse path is used.
            bool isSucceededCreatingMinMax = inspectionSettings.UseCoarseInspection ? CoarseMainGenerateMinMaxImagesAndInspectionZones(repeatSettings) : FineMainGenerateMinMaxImagesAndInspectionZones(repeatSettings);

            m_GenerateMinMaxImagesReference.StopMeasure();

            if (isSucceededCreatingMinMax)
            {
                ExclusiveNativeBuffer inspectionZonesBuffer = tsMemory.Instance.InspectionZonesShadow;
                // Warns only for a non-empty zone buffer in which no pixel is marked and no
                // feature zones are active.
                if (inspectionZonesBuffer.ColumnsInUse > 0 && inspectionZonesBuffer.RowsInUse > 0 && CheckIfNothingToInspect(inspectionZonesBuffer))
                {
                    m_StatusMessageService.PopupMessage(UserMessages.NOTHING_TO_INSPECT);
                }
                // commit
                tsMemory.Instance.ToggleInspectionZonesBuffer();                

                // add bookmark for deactivated lanes
                for (int i = 0; i < repeatSettings.Lanes.Length; i++)
                {
                    var lane = repeatSettings.Lanes[i];
                    // Writes each lane's enabled state to the defect file, so lane activation is
                    // logged at every rebuild.
                    m_DefectFileService.AddLaneInspectionBookmark(lane.Index, lane.Enabled);
                }

                // Makes the new min/max images live and records the lanes they were built with,
                // which the public properties expose.
                tsMemory.Instance.ToggleMinMaxBuffer();
                m_MinMaxImageLanes = repeatSettings.Lanes;
                m_MinMaxImageWebLanes = repeatSettings.WebLanes;
                m_DisabledLanesMask = repeatSettings.DisabledLanesMask;
                // Listeners receive the shadow flag after the toggle.
                ShadowChanged?.Invoke(tsMemory.Instance.UseShadowBufferMinMax);
            }
            else
            {
                // Remove current lanes connected to the repeat and replace with backup to keep last data
                repeatSettings.WebLanes = PreviousRepeatsWebLanes;
                // Shadow buffers are not toggled, so the previous min/max images stay live with
                // their original lanes.
                repeatSettings.Lanes = PreviousRepeatsLanes;
                repeatSettings.DisabledLanesMask = PreviousRepeatsDisabledLanesMask;

                // The popup is shown once; further failures stay silent until the user presses OK
                // and ConfirmedNoMinMax re-arms it.
                if (m_ConfirmedNoMinMax)
                {
                    m_ConfirmedNoMinMax = false;
                    m_StatusMessageService.PopupMessage(UserMessages.MIN_MAX_NOT_CREATED, ConfirmedNoMinMax, null, null, MessageButtons.OK);
                }
            }

            MinMaxGenerationFinished?.Invoke();
            return isSucceededCreatingMinMax;
        }

        #region CoarseMainGenerateMinMaxImages
        /// <summary>
        /// Exceptions are logged and turned into false, which makes the caller restore the lanes
        /// and invalidate.
        /// </summary>
        bool CoarseMainGenerateMinMaxImagesAndInspectionZones(RepeatSettings repeatSettings)
        {
            log.Info("Started generation of MinMax images and inspection zones for coarse inspection.");
            var defectInspectionSettings = repeatSettings[SettingsType.Defect_inspection] as IDefectInspectionSetting;
            var lightInspectionSettings = repeatSettings[SettingsType.Light_Inspection] as ILightInspectionSetting;
            var colorInspectionSettings = repeatSettings[SettingsType.Color_Inspection] as IColorInspectionSetting;
            var inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;

            try
            {
                ExclusiveNativeBufferGrRGBTuple minGrRGB = tsMemory.Instance.MinRefGrRGBShadow;
                ExclusiveNativeBufferGrRGBTuple maxGrRGB = tsMemory.Instance.MaxRefGrRGBShadow;

                // GENERATE MINMAX
                MinMaxCalculation.CalculateMinMaxOnCurrentBufferChannels(
                    tsMemory.Instance.mReferenceClone, tsMemory.Instance.mMinRefGrRGBTmp, tsMemory.Instance.mMaxRefGrRGBTmp,
                    defectInspectionSettings.GridX, defectInspectionSettings.GridY,
                    lightInspectionSettings.LightToleranceRed, lightInspectionSettings.LightToleranceGreen, lightInspectionSettings.LightToleranceBlue, true,
                    colorInspectionSettings.ColorToleranceRed, colorInspectionSettings.ColorToleranceGreen, colorInspectionSettings.ColorToleranceBlue);

                // Erosion lowers each minimum and dilation raises each maximum from their
                // neighbours, and the results go into the shadow buffers that ToggleMinMaxBuffer
                // later makes live.
                nqMorph.ErodeRawRGBChannels(tsMemory.Instance.mMinRefGrRGBTmp, minGrRGB);

                nqMorph.DilateRawRGBChannels(tsMemory.Instance.mMaxRefGrRGBTmp, maxGrRGB);

                // GENERATE INSPECTION ZONES
                m_RepeatInspection.ZoneInfo = new InspectionZonesInfo(repeatSettings, tsMemory.Instance.InspectionZonesShadow);

                // If debug active, sav inspectionzones and min/max images
                if (inspectionSettings.GenerateDebugImages)
                {
                    minGrRGB.SaveRGBBuffers(Directories.PathDebug, Files.MinRedFileName, Files.MinGreenFileName, Files.MinBlueFileName);
                    maxGrRGB.SaveRGBBuffers(Directories.PathDebug, Files.MaxRedFileName, Files.MaxGreenFileName, Files.MaxBlueFileName);
                    m_RepeatInspection.ZoneInfo.InspectionZones.SaveBuffer(Directories.PathDebug, Files.GetInspectionZonesFileName(inspectionSettings.UseCoarseInspection, inspectionSettings.UseFineInspection));
                }
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error generating MinMax images and inspection zones for coarse inspection.");
                return false;
            }
            finally
            {
                log.Info("Finished generation of MinMax images and inspection zones for coarse inspection.");
            }
        }
        #endregion

        #region GenerateFeatureMapAndMinMaxImages
        /// <summary>
        /// Generates the feature map and minimum maximum images (incl. inspection zones).
        /// </summary>
        /// <param name="aSecondaryRegions">the secondary regions</param>
        /// <param name="repeatSettings">the repeat settings</param>
        public void GenerateFeatureMapAndMinMaxImages(IEnumerable<nqShape> aSecondaryRegions, IRepeatSettings repeatSettings)
        {
            var referenceImage = repeatSettings.ReferenceImageInfo.CurrentSelection;
            if (referenceImage is null)
                throw new System.ArgumentNullException("referenceImage");

            var inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
            var lightSettings = repeatSettings[SettingsType.Fine_Light_Inspection] as ILightInspectionSetting;
            var colorSettings = repeatSettings[SettingsType.Fine_Color_Inspection] as IColorInspectionSetting;

            // With subsampling on, edge detection writes into the downsampled byte map and is
            // upsampled back below.
            ExclusiveNativeBuffer featureMapByte = inspectionSettings.SubsamplingIsEnabled ? tsMemory.Instance.FeatureMapByteShadowDownsampled : tsMemory.Instance.FeatureMapByteShadow;
            ExclusiveNativeBuffer featureMapDWord = tsMemory.Instance.FeatureMapDWordShadow;

            // create the DWORD and BYTE feature map from reference image
            EdgeDetection(tsMemory.Instance.mReferenceClone, featureMapByte, featureMapDWord, inspectionSettings.GenerateDebugImages);

            if (inspectionSettings.SubsamplingIsEnabled) // upsample the image if subsampling is enabled
            {
                ExclusiveNativeBuffer featureMapByteUpsampled = tsMemory.Instance.FeatureMapByteShadow;

                // Nearest-neighbour upsampling by the subsampling factors fills the full-size byte
                // map, whose used size is then set to the reference size.
                new ImagingCore.Upsampling().Gray2GrayNN_cpu(
                    featureMapByte.MemoryPtr, featureMapByte.Stride, new Rectangle(0, 0, featureMapByte.ColumnsInUse, featureMapByte.RowsInUse),
                    featureMapByteUpsampled.MemoryPtr, featureMapByteUpsampled.Stride,
                    new Size(inspectionSettings.SubsamplingHorizontal, inspectionSettings.SubsamplingVertical));
                featureMapByteUpsampled.ColumnsInUse = referenceImage.ColumnsInUse;
                featureMapByteUpsampled.RowsInUse = referenceImage.RowsInUse;
            }

            var avgInspectionSpace = tsMemory.Instance.AvgRefGrRGBShadow;
            var copy = tsMemory.Instance.mReferenceCloneCopy;

            TextInspectionControl tic = TextInspectionControl.Instance;
            // Text and texture zones are built from the reference and the secondary regions before
            // blurring, because the blur and tolerance steps below check whether they are active.
            tic.GenerateInspectionZones(referenceImage, aSecondaryRegions);

            TextureInspectionControl telc = TextureInspectionControl.Instance;
            telc.GenerateInspectionZones(referenceImage, aSecondaryRegions);

            bool edgeTolerantMode = inspectionSettings.EdgeTolerantMode;

            if (inspectionSettings.EnableBlurring)
            {
                // Edge-tolerant mode blurs the whole clone; otherwise the blur also takes the
                // DWORD feature map.
                if (edgeTolerantMode)
                    nqAlgorithms.fastBlur3x3BGRA(tsMemory.Instance.mReferenceClone, copy);
                else
                    nqAlgorithms.fastBlur3x3BGRAWithAndMap(featureMapDWord, tsMemory.Instance.mReferenceClone, copy);

                // Undo blurring on text zones if setting for blurring in zone is off
                if (tic.IsActive && !tic.ApplyBlurring)
                {
                    foreach (TextInspectionZone textInspectionZone in tic.GetZones())
                    {
                        tsMemory.Instance.mReferenceClone.CopyRectangle(copy, textInspectionZone.FeatureDetection.TextZoneDownsampled);
                    }
                }
            }
            else
            {
                // Without blurring, copy is a plain clone, so every later step reads copy either
                // way.
                ExclusiveNativeBuffer.CloneData(tsMemory.Instance.mReferenceClone, copy);
            }

            // Undo kernel on texture zones
            if (telc.IsActive)
            {
                foreach (TextureInspectionZone textureZone in telc.GetZones())
                {
                    // Each texture zone writes its own preprocessed, subsampled reference into
                    // copy.
                    textureZone.TextureInspection.CopyToReferencePreprocessedSubsampled(copy);
                }
            }

            // convert BGRA to GrGSignedByte or GrBSignedByte based on edge tolerant mode
            if (edgeTolerantMode)
                nqAlgorithms.fastBGRASplitToGrGSignedByte(copy, avgInspectionSpace, inspectionSettings.RGB_to_Grayscale_WeightForRedChannel, inspectionSettings.RGB_to_Grayscale_WeightForGreenChannel, inspectionSettings.RGB_to_Grayscale_WeightForBlueChannel);
            else
                nqAlgorithms.fastBGRASplitToGrBGRSignedByte(copy, avgInspectionSpace, inspectionSettings.RGB_to_Grayscale_WeightForRedChannel, inspectionSettings.RGB_to_Grayscale_WeightForGreenChannel, inspectionSettings.RGB_to_Grayscale_WeightForBlueChannel);

            // Erosion and dilation radii come from the inspection service, while the tolerances
            // come from the fine light and color settings.
            IErosionDilationSettings erosionDilationSettings = m_InspectionService.CurrentErosionDilationSettings;

            ExclusiveNativeBufferGrRGBTuple minRefGrRGB = tsMemory.Instance.MinRefGrRGBShadow;
            ExclusiveNativeBufferGrRGBTuple maxRefGrRGB = tsMemory.Instance.MaxRefGrRGBShadow;
            // create min and max images
            if (edgeTolerantMode)
                m_RepeatInspection.FineInspection.ProfiledGrGCreateMinMaxSigned(repeatSettings, null, copy,
                    minRefGrRGB, maxRefGrRGB,
                    tsMemory.Instance.mMinRefGrRGBTmp, tsMemory.Instance.mMaxRefGrRGBTmp,
                    erosionDilationSettings.ReferenceImageErosionRadiusX, erosionDilationSettings.ReferenceImageErosionRadiusY,
                    erosionDilationSettings.ReferenceImageDilationRadiusX, erosionDilationSettings.ReferenceImageDilationRadiusY,
                    lightSettings.LightToleranceRed, lightSettings.LightToleranceGreen,
                    colorSettings.ColorToleranceRed, colorSettings.ColorToleranceGreen);
            else
                m_RepeatInspection.FineInspection.ProfiledGrRGBCreateMinMaxSigned(repeatSettings, null, copy,
                    minRefGrRGB, maxRefGrRGB,
                    tsMemory.Instance.mMinRefGrRGBTmp, tsMemory.Instance.mMaxRefGrRGBTmp,
                    erosionDilationSettings.ReferenceImageErosionRadiusX, erosionDilationSettings.ReferenceImageErosionRadiusY,
                    erosionDilationSettings.ReferenceImageDilationRadiusX, erosionDilationSettings.ReferenceImageDilationRadiusY,
                    lightSettings.LightToleranceGray, lightSettings.LightToleranceRed, lightSettings.LightToleranceGreen, lightSettings.LightToleranceBlue,
                    colorSettings.ColorToleranceGray, colorSettings.ColorToleranceRed, colorSettings.ColorToleranceGreen, colorSettings.ColorToleranceBlue);

            // Text zones get a second pass into the same min/max buffers with the text tolerances
            // and no radius arguments.
            if (tic.IsActive) // do the text inspection color tolerances
            {
                if (edgeTolerantMode)
                    m_RepeatInspection.FineInspection.ProfiledGrGCreateMinMaxSigned(repeatSettings, null, copy,
                        minRefGrRGB, maxRefGrRGB,
                        tsMemory.Instance.mMinRefGrRGBTmp, tsMemory.Instance.mMaxRefGrRGBTmp,
                        tic.Settings.LightTolerances.Red, tic.Settings.LightTolerances.Green,
                        tic.Settings.ColorTolerances.Red, tic.Settings.ColorTolerances.Green);
                else
                    m_RepeatInspection.FineInspection.ProfiledGrRGBCreateMinMaxSigned(repeatSettings, null, copy,
                        minRefGrRGB, maxRefGrRGB,
                        tsMemory.Instance.mMinRefGrRGBTmp, tsMemory.Instance.mMaxRefGrRGBTmp,
                        tic.Settings.LightTolerances.Gray, tic.Settings.LightTolerances.Red, tic.Settings.LightTolerances.Green, tic.Settings.LightTolerances.Blue,
                        tic.Settings.ColorTolerances.Gray, tic.Settings.ColorTolerances.Red, tic.Settings.ColorTolerances.Green, tic.Settings.ColorTolerances.Blue);
            }

            // Texture zones get a pass of their own, with the texture control passed as the
            // generic zone source.
            if (telc.IsActive)  // do the texture inspection color tolerances
            {
                if (edgeTolerantMode)
                    m_RepeatInspection.FineInspection.ProfiledGrGCreateMinMaxSigned<TextureInspectionControl>(repeatSettings, TextureInspectionControl.Instance, null, copy,
                        minRefGrRGB, maxRefGrRGB,
                        tsMemory.Instance.mMinRefGrRGBTmp, tsMemory.Instance.mMaxRefGrRGBTmp,
                        telc.Settings.LightTolerances.Red, telc.Settings.LightTolerances.Green,
                        telc.Settings.ColorTolerances.Red, telc.Settings.ColorTolerances.Green);
                else
                    m_RepeatInspection.FineInspection.ProfiledGrRGBCreateMinMaxSigned<TextureInspectionControl>(repeatSettings, TextureInspectionControl.Instance, null, copy,
                        minRefGrRGB, maxRefGrRGB,
                        tsMemory.Instance.mMinRefGrRGBTmp, tsMemory.Instance.mMaxRefGrRGBTmp,
                        telc.Settings.LightTolerances.Gray, telc.Settings.LightTolerances.Red, telc.Settings.LightTolerances.Green, telc.Settings.LightTolerances.Blue,
                        telc.Settings.ColorTolerances.Gray, telc.Settings.ColorTolerances.Red, telc.Settings.ColorTolerances.Green, telc.Settings.ColorTolerances.Blue);
            }

            // if we use the kernels update the live min/max live images so that the LiveInspection will also use the kernel adjusted one
            if (tic.IsActive || telc.IsActive)
            {
                minRefGrRGB.Clone(tsMemory.Instance.mMinLiveGrRGB);
                maxRefGrRGB.Clone(tsMemory.Instance.mMaxLiveGrRGB);
            }

            if (inspectionSettings.GenerateDebugImages)
            {
                tsMemory.Instance.mReferenceClone.SaveBuffer(Directories.PathDebug, "mReferenceClone.bmp");
                tsMemory.Instance.mReferenceCloneCopy.SaveBuffer(Directories.PathDebug, "mReferenceCloneCopy.bmp");

                avgInspectionSpace.SaveMultichannelColorBuffers(Directories.PathDebug, "AvgRef_{0}.bmp");
                minRefGrRGB.SaveMultichannelColorBuffers(Directories.PathDebug, "MinRef_{0}.bmp");
                maxRefGrRGB.SaveMultichannelColorBuffers(Directories.PathDebug, "MaxRef_{0}.bmp");

                // Writes the byte feature map as a grayscale bitmap to the debug folder.
                featureMapByte.AsGrayscaleToBitmap(false).Save(Path.Combine(Directories.PathDebug, Files.HRInspectionFeatureMapFileName));
            }
        }
        #endregion

        #region GenerateMinMaxImagesAndInspectionZones

        /// <summary>
        /// Builds the full fine-inspection zone buffer in layers, and the order sets which layer
        /// wins. It applies lanes, secondary masks, matrix masks, camera seam strips, pixel-map
        /// zones, no-inspection masks, the boundary clear and finally the 1-bit compression.
        /// Auto-matrix data goes in after the secondary masks when a zone type is set, otherwise
        /// after the no-inspection masks.
        /// </summary>
        public bool GenerateMinMaxImagesAndInspectionZonesMultipleZones(IRepeatSettings repeatSettings)
        {
            var zoneSettings = repeatSettings[SettingsType.Zones] as ZoneSettings;
            var noInspectionZones = zoneSettings.NoInspectionZones;
            var secondaryZones = zoneSettings.SecondaryZones;
            var matrixZones = zoneSettings.MatrixZones;

            var refInfo = repeatSettings.ReferenceImageInfo;
            if (refInfo.CurrentSelection is null)
                throw new System.ArgumentNullException("referenceImage");
            var inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;
            var webViewSettings = repeatSettings[SettingsType.Web_Viewing] as IWebViewingSettings;
            var camJobSettings = repeatSettings[SettingsType.Stripe_Camera] as IStripeCameraSettings;
            var autoMatrixSettings = repeatSettings[SettingsType.AutoMatrixDetectionSystem_1] as IZoneProcessingAutoMatrixDetectionSystemSettings;

            GenerateFeatureMapAndMinMaxImages(secondaryZones, repeatSettings);

            var zoneProcessing = tsProductionData.Instance.ZoneProcessing;
            // Taken from the subsampled clone, so zone sizes match the inspection resolution.
            int height = tsMemory.Instance.mReferenceClone.RowsInUse;
            int width = tsMemory.Instance.mReferenceClone.ColumnsInUse;
            bool rotated = webViewSettings.RotateLiveImage;
            // Incremented inline by each debug save, numbering the files in pipeline order.
            int imageCounter = 0;
            ExclusiveNativeBuffer inspectionZones;
            ExclusiveNativeBuffer primaryZonesBufferByte;

            // Returns the shadow zone buffer and clears the compressed primary buffer before it is
            // filled.
            GetZoneBuffers(out inspectionZones, out primaryZonesBufferByte, width, height);

            // generate inspection zones
            m_RepeatInspection.ZoneInfo = new InspectionZonesInfo(repeatSettings, inspectionZones);

            // The lane-based zones written by the InspectionZonesInfo constructor.
            zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_lanes.bmp");

            #region Apply secondary mask
            if (secondaryZones != null)
            {
                foreach (nqShape secondaryRegion in secondaryZones)
                {
                    using (var secondaryMask = secondaryRegion.GetMaskDownsampled(inspectionSettings))
                    {
                        // Each secondary region's downsampled mask is stamped with the secondary
                        // zone color.
                        secondaryMask.Color = nqConst.BitMaskColorInspectionZoneSecondary;
                        secondaryMask.Apply(inspectionZones, nqMaskMethod.Clear);
                    }
                }
            }

            zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_AfterSecondaryApplied.bmp");
            // With a zone type set, auto-matrix data is applied here so later matrix masks and
            // exclusions can act on it.
            if (autoMatrixSettings.ZoneType != ZoneType.None)
            {
                zoneProcessing.AutoMatrixDataToInspectionZones(inspectionZones);
                zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_AfterAutoMatrixAppliedForSecondaryOrMatrix.bmp");
            }
            #endregion

            if (matrixZones != null)
            {
                foreach (nqShape matrixRegion in matrixZones)
                {
                    using (var matrixMask = matrixRegion.GetMaskDownsampled(inspectionSettings))
                    {
                        // Matrix regions are applied after the secondary ones with the matrix
                        // color.
                        matrixMask.Color = nqConst.BitMaskColorInspectionZoneMatrix;
                        matrixMask.Apply(inspectionZones, nqMaskMethod.Clear);
                    }
                }
            }

            zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_AfterMatrixApplied.bmp");

            // Clears a vertical strip of twice the radius around each seam between neighbouring
            // cameras. Example: two 2048-pixel stripes, radius 16 and horizontal subsampling 2
            // give one strip at x 1016, 16 wide. The loop stops before the last camera, since it
            // has no seam on its right.
            if (inspectionSettings.CameraIntersectionExclusionRegionRadius > 0)
            {
                var extensions = camJobSettings.CameraIDSequenceForCopyStripe;
                int cumulativeExtension = 0;

                for (int j = 0; j < extensions.Length - 1; j++)
                {
                    int extensionIdx = extensions[j];
                    // Seam positions add up the used widths of the cameras in copy order.
                    cumulativeExtension += (repeatSettings[SettingsType.Scan_Mode] as IScanModeInspectionSetting).StripeWidthNumberOfUsedPixels[extensionIdx];
                    int x = cumulativeExtension - inspectionSettings.CameraIntersectionExclusionRegionRadius;
                    int width2 = 2 * inspectionSettings.CameraIntersectionExclusionRegionRadius;
                    var r = new Rectangle(x / inspectionSettings.SubsamplingHorizontal, 0, width2 / inspectionSettings.SubsamplingHorizontal, height);
                    inspectionZones.Clear(r, 0);
                }
                zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_AfterCameraIntersection.bmp");
            }

            // Apply exclusion regions; settes pixels to 0;
            zoneProcessing.CopyZonesToInspectionBuffer(inspectionZones, refInfo, repeatSettings);
            zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_pixelMapZones.bmp");

            // No-inspection regions are applied after the other layers through the mask buffer's
            // Inspection method.
            if (noInspectionZones != null)
            {
                foreach (nqShape noInspectionRegion in noInspectionZones)
                {
                    using (var exclusionMask = noInspectionRegion.GetMaskDownsampled(inspectionSettings))
                    {
                        nqMaskBuffer.ApplyMask(inspectionZones, nqMaskMethod.Inspection, exclusionMask);
                    }
                }
            }
            zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_AfterMaskApplied.bmp");

            // Without a zone type, auto-matrix data is applied after the masks.
            if (autoMatrixSettings.ZoneType == ZoneType.None)
            {
                zoneProcessing.AutoMatrixDataToInspectionZones(inspectionZones);
                zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_AfterAutoMatrixAppliedForMask.bmp");
            }

            // Pixels outside the leftmost and rightmost lane bounds from the zone info are cleared
            // last, before compression.
            nqZoneProcessing.ClearOutOfBoundaryPixelsOnInspectionZones(inspectionZones, m_RepeatInspection.ZoneInfo.LeftMost, m_RepeatInspection.ZoneInfo.RightMost);
            zoneProcessing.DebugSaveImageFromBuffer(inspectionZones, $"GenMinMax_InspectionZones_{imageCounter = imageCounter + 1}_AfterClearOutOfBoundaryPixels.bmp");


            #region Convert to inspectable zones with tolerable color variations
            //1 bit per value, 8 pixel per byte => store flags for 8 regions per byte; 1024pix  *  inspectionHeight = number of bytes
            m_RepeatInspection.FineInspection.ColorToByteCompression(inspectionZones, primaryZonesBufferByte, width, height, false);
            zoneProcessing.DebugSaveImageFromCompressedBuffer(primaryZonesBufferByte, $"GenMinMax_iPrimaryInspectionZonesByte.bmp", true);
            #endregion

            if (inspectionSettings.GenerateDebugImages)
                inspectionZones.SaveBuffer(Directories.PathDebug, Files.GetInspectionZonesFileName(inspectionSettings.UseCoarseInspection, inspectionSettings.UseFineInspection));
            // Exceptions propagate to FineMainGenerateMinMaxImagesAndInspectionZones, which turns
            // them into false.
            return true;
        }
        /// <summary>
        /// Fines the main generate minimum maximum images and inspection zones.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private bool FineMainGenerateMinMaxImagesAndInspectionZones(RepeatSettings repeatSettings)
        {
            log.Info("Started generation of MinMax images and inspection zones for fine inspection.");
            try
            {
                return GenerateMinMaxImagesAndInspectionZonesMultipleZones(repeatSettings);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error generating MinMax images and inspection zones for fine inspection.");
                return false;
            }
            finally
            {
                log.Info("Finished generation of MinMax images and inspection zones for fine inspection.");
            }
        }

        /// <summary>
        /// Hands out the shadow zone buffers and clears the compressed one; the two size arguments
        /// are not read.
        /// </summary>
        private static void GetZoneBuffers(out ExclusiveNativeBuffer inspectionZones, out ExclusiveNativeBuffer primaryZonesBufferByte, int columnsInUse, int rowsInUse)
        {
            inspectionZones = tsMemory.Instance.InspectionZonesShadow;
            primaryZonesBufferByte = tsMemory.Instance.PrimaryInspectionZonesShadowByte;
            primaryZonesBufferByte.Clear();
        }

        /// <summary>
        /// Canny edges of the reference go into the byte and DWORD feature maps; with debug on,
        /// both maps are saved as PNG files.
        /// </summary>
        private static void EdgeDetection(Native.ExclusiveNativeBuffer referenceImage, Native.ExclusiveNativeBuffer byteMap, Native.ExclusiveNativeBuffer dwordMap, bool debugImages)
        {
            tsProductionData.Instance.CannyFeatureDetector.DetectCannyEdges(referenceImage, byteMap, dwordMap, new Point());
            if (debugImages)
            {
                using (Image temp = new Image(byteMap.AsGrayscaleToBitmap(false), "temp"))
                {
                    temp.Save(Path.Combine(Directories.PathDebug, "featureMapByte.png"));
                    using (Image temp2 = new Image(dwordMap.ToBitmap(), "temp"))
                        temp2.Save(Path.Combine(Directories.PathDebug, "featureMapDword.png"));
                }
            }
        }

        /// <summary>
        /// Returns false when feature zones are active. Otherwise it scans every 32-bit pixel and
        /// returns true only if the low 24 bits are all zero; for example, 0xFF000000 counts as
        /// empty. The scan stops at the first marked pixel.
        /// </summary>
        private unsafe bool CheckIfNothingToInspect(ExclusiveNativeBuffer inspectionZonesBuffer)
        {
            bool result = true;
            if (m_FeatureControl.HasActiveZones())
                return false;

            var data = inspectionZonesBuffer.MemoryPtr;

            uint* ptr = (uint*)data.ToPointer();
                        
            for (int i = 0; (result && i < inspectionZonesBuffer.Height); i++)
            {
                for (int j = 0; (result && j < inspectionZonesBuffer.Width); j++)
                {
                    result = ((*ptr) & 0x00FFFFFF) == 0;
                    ptr++;
                }
            }

            return result;
        }
        #endregion
        #endregion

        #region TakeNewReferenceImageSequence

        /// <summary>
        /// Lock taken by DiscardReferenceImageSequence while it resets the sequence fields.
        /// </summary>
        object takeNewReferenceImageSequenceLockObject = new object();
        #endregion

        #region TakeReferenceImage
        /// <summary>
        /// Takes a reference unless the last machine stop fell inside the lines it would cover. The
        /// last two parameters bound the registration feature search, and Empty is returned when
        /// nothing was taken.
        /// </summary>
        private IReferenceRepeatInfo TakeReferenceImage(RepeatSettings repeatSettings, int repeatCounterTotal, long processedLines, ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot, ref bool processThisRepeat,  int registrationFeatureFindLeft, int registrationFeatureFindRight)
        {
            IInspectionSettings inspectionSettings = repeatSettings[SettingsType.Inspection] as IInspectionSettings;

            long lowerBound = processedLines;
            long upperBound = lowerBound + inspectionSettings.RepeatsInReferenceImage * stripedBitmapRingBufferSnapshot.RowsInUse + 25;

            long leastLine = m_cameraInfoService.LastMachineStop.StopCameraLine;

            if (lowerBound <= leastLine && leastLine <= upperBound)
            {
                processThisRepeat = false;

                return ReferenceRepeatInfo.Empty;
            }
            else
            {
                // Read before the capture, so a first-ever reference can be told apart.
                bool imageRefernceImageInfoIsEmpty = m_ReferenceImageService.ReferenceImageInfo.IsEmpty;
                if (m_ReferenceImageService.TakeNewReferenceImage(repeatSettings, m_RepeatRegistration.Registration, m_RepeatRegistration.CurrentFineRegistrationPrecision, repeatCounterTotal, stripedBitmapRingBufferSnapshot))
                {
                    //reload database parameters
                    if (!m_StorageService.UsingDefaultJob)
                    {
                        // With a job loaded, the settings stored in the stripe camera store are
                        // invalidated so they are read again.
                        ServiceExtensions.Settings.Invalidate(StoreIn.StripeCam);
                    }

                    IRegistrationSettings registrationSettings = ServiceExtensions.Settings[SettingsType.Registration] as IRegistrationSettings;

                    // Auto-placement runs only for the first reference, with auto-detection on and
                    // an invalidated registration position.
                    if (imageRefernceImageInfoIsEmpty && !m_ReferenceImageService.ReferenceImageInfo.IsEmpty && registrationSettings.AutoDetectRegistrationZone && m_RepeatRegistration.RegistrationPositionInvalidated)
                    {
                        IScanModeInspectionSetting cameraSettings = repeatSettings[SettingsType.Scan_Mode] as IScanModeInspectionSetting;

                        IExclusiveNativeBuffer refImg = m_ReferenceImageService.ReferenceImageInfo.CurrentSelection;
                        // Searches from the left bound to the smaller of the right bound and the
                        // first stripe's width, then shrinks each side by the fine-tuning window.
                        // Example: 0 to 3000 with a 2048-pixel first stripe, height 1500 and a
                        // 64x64 window gives (64, 64, 1920, 1372).
                        Rectangle searchArea = new Rectangle(registrationFeatureFindLeft, 0, Math.Min(registrationFeatureFindRight, cameraSettings.StripeWidthNumberOfUsedPixels[0]) - registrationFeatureFindLeft, refImg.Height);

                        Size regTune = registrationSettings.RegistrationFineTuningWindowSize;

                        searchArea.Inflate(-regTune.Width, -regTune.Height);

                        if (searchArea.Width > 0 && searchArea.Height > 0)
                        {
                            var point = OCV.FindRegisterationFeaturePoint(refImg, null, searchArea);
                            // Centres the sample zone window on the feature point found.
                            registrationSettings.RegistrationSampleZoneX = point.X - regTune.Width / 2;
                            registrationSettings.RegistrationSampleZoneY = point.Y - regTune.Height / 2;
                        }
                    }

                    // Flags the registration to pick up the changed reference position.
                    m_RepeatRegistration.UpdateRegistrationPosition = true;

                    return m_ReferenceImageService.ReferenceImageInfo;
                }
                return ReferenceRepeatInfo.Empty;
            }
        }
        #endregion

        #region ConfirmedNoMinMax

        /// <summary>
        /// True while a min/max failure popup may be shown; reset by the OK callback.
        /// </summary>
        private bool m_ConfirmedNoMinMax = true;

        /// <summary>
        /// Confirmed the no minimum maximum.
        /// </summary>
        private void ConfirmedNoMinMax()
        {
            m_ConfirmedNoMinMax = true;
        }
        #endregion
        #region TakeReferenceImageSequence
        /// <summary>
        /// Appends the current repeat to the traversing-camera reference sequence once the LED code
        /// is found, and raises an event per image with the ready flag set for the last. The
        /// sequence length counts images until it reaches the number of labels on the cylinder.
        /// </summary>
        private void TakeReferenceImageSequence(ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot, IRepeatSettings repeatSettings, bool newReferenceImageTaken)
        {
            IScanModeInspectionSetting camJobSettings = repeatSettings[SettingsType.Scan_Mode] as IScanModeInspectionSetting;

            // The search runs first so a code found in this repeat is appended now, and its offset
            // is kept for the first image.
            int ledCodeFirstStripeOffset = SearchForLEDs(repeatSettings, newReferenceImageTaken);

            if (tsTCProductionData.Instance.TakeNewReferenceImageSequence && !newReferenceImageTaken && IsLedCodeWithinLinesRecentlyFound)
            {
                IImageAcquisitionSettings camCorrectionSettings = repeatSettings[SettingsType.Image_Acquisition] as IImageAcquisitionSettings;

                if (tsTCProductionData.Instance.TakeNewReferenceImageSequence && !newReferenceImageTaken && IsLedCodeWithinLinesRecentlyFound)
                {
                    // Example: with 4 labels, lengths 0 to 2 append a full corrected repeat
                    // height, and length 3 appends the corrected image distance as the last image.
                    bool first = tsTCProductionData.Instance.CurrentReferenceImageSequenceLength == 0;
                    bool last = tsTCProductionData.Instance.CurrentReferenceImageSequenceLength >= (camCorrectionSettings.TraversingCamera_NumberOfLabelsOnCylinder - 1);
                    int corrHeight = !last ? camCorrectionSettings.CameraRepeatHeightCorrected_lines : camCorrectionSettings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLines;
                    if (first)
                    {
                        sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat = stripedBitmapRingBufferSnapshot.TopLine;
                        sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode = ledCodeFirstStripeOffset;
                    }
                    // sequence_RowsInUse grows by the height chosen for this image.
                    nqUtilities.AppendBufferContinuousSkip(first, last, corrHeight, ref sequence_RowsInUse);

                    tsTCProductionData.Instance.IncrementReferenceImageSequenceLength();

                    // Sequence complete once the incremented length reaches the label count.
                    if ((tsTCProductionData.Instance.CurrentReferenceImageSequenceLength >= camCorrectionSettings.TraversingCamera_NumberOfLabelsOnCylinder))
                    {
                        if (!tsTCProductionData.Instance.IsContinuousTakeNewReferenceImageSequence)
                        {
                            // Outside continuous mode the trigger positions are cleared, so no
                            // stale LED positions remain.
                            tsTCProductionData.Instance.TriggerAbsolutePositions_lines.Clear();

                        }

                        // image sequence complete
                        IsLedCodeWithinLinesRecentlyFound = false;

                        // The ready flag is true only here, for the completed sequence.
                        SystemProvider.Instance.TraversingCamera.RaiseImageSequenceReadyEvent(
                                tsMemory.Instance.mReferenceImageSequence,
                            tsTCProductionData.Instance.CurrentReferenceImageSequenceLength,
                                camCorrectionSettings.TraversingCamera_NumberOfLabelsOnCylinder,
                                true, tsMemory.Instance.StripedBitmapRingBuffer,
                                (int)sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat,
                            sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode,
                            sequence_RowsInUse,
                            camJobSettings.StripeWidthTotalNumberOfUsedPixels);

                        if (!tsTCProductionData.Instance.IsContinuousTakeNewReferenceImageSequence)
                        {
                            tsTCProductionData.Instance.TakeNewReferenceImageSequence = false;
                        }

                        // The length resets in both modes; continuous mode then keeps the request
                        // and starts over.
                        tsTCProductionData.Instance.ResetReferenceImageSequenceLength();
                    }
                    else
                    {
                        // still building the reference image sequence
                        SystemProvider.Instance.TraversingCamera.RaiseImageSequenceReadyEvent(
                            tsMemory.Instance.mReferenceImageSequence,
                            tsTCProductionData.Instance.CurrentReferenceImageSequenceLength,
                            camCorrectionSettings.TraversingCamera_NumberOfLabelsOnCylinder,
                            false, tsMemory.Instance.StripedBitmapRingBuffer,
                            (int)sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat,
                            sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode,
                            sequence_RowsInUse,
                            camJobSettings.StripeWidthTotalNumberOfUsedPixels);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns the LED code offset in the first stripe, or -1 when no search ran. The search
        /// runs only while no code is marked as found, a sequence is requested and this repeat was
        /// not used for a single reference.
        /// </summary>
        private int SearchForLEDs(IRepeatSettings repeatSettings, bool newReferenceImageTaken)
        {
            int ledCodeFirstStripeOffset = -1;
            if (!IsLedCodeWithinLinesRecentlyFound && tsTCProductionData.Instance.TakeNewReferenceImageSequence && !newReferenceImageTaken)
            {
                IScanModeInspectionSetting camJobSettings = repeatSettings[SettingsType.Scan_Mode] as IScanModeInspectionSetting;

                // Absolute line where this repeat's reference area starts: processed lines plus
                // the reference offset and the registration Y.
                long upperLine = m_StatisticsService.ProcessedLines + m_ReferenceImageService.CameraRepeatY + m_RepeatRegistration.Registration.RegY;

                // Looks for trigger positions within this repeat, using the repeat length rounded
                // to whole lines and the stripe height. A hit marks the flag, which stays set
                // until the sequence completes or is discarded.
                IsLedCodeWithinLinesRecentlyFound = tsTCProductionData.Instance.IsLedCodeWithinLines(tsTCProductionData.Instance.TriggerAbsolutePositions_lines, upperLine, (int)Math.Round(m_InspectionService.RepeatLines), camJobSettings.CameraStripeHeight_lines, out ledCodeFirstStripeOffset);
            }
            return ledCodeFirstStripeOffset;
        }
        #region Events
        /// <summary>
        /// Occurs when [minimum maximum generation started].
        /// </summary>
        public Action MinMaxGenerationStarted = delegate { };
        /// <summary>
        /// Occurs when [minimum maximum generation finished].
        /// </summary>
        public Action MinMaxGenerationFinished = delegate { };
        /// <summary>
        /// Occurs when [shadow changed].
        /// </summary>
        public Action<bool> ShadowChanged = delegate { };
        #endregion

    }
}
