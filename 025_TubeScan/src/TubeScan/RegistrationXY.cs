/*
 * Estimates the X and Y offset between a live repeat in a striped snapshot buffer and a stored
 * reference repeat by comparing column and row intensity histograms. UpdateRegistrationPos builds
 * the reference histograms and, when the repeat is tall enough, prepares the SSD, SAD and NCC
 * fine-tuning matchers from the same sample zone. InitWebMove only sizes the shared histogram
 * arrays and clears readiness when they have to grow. For each repeat,
 * CalculateHistogramForSnapshotLong4 finds the X shift first, smooths it through a tolerance
 * queue, and uses it as the column offset for the Y histogram. Job loads and roll or hardware
 * setting changes rebuild that queue.
 */
using System;
using System.Linq;
using Native;
using NLog;
using System.Drawing;
using System.ComponentModel;
using ImagingCore;
using ImagingCore.Contracts;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.QLink;
using TubeContracts.Structs;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using PerformanceMonitoring;
using TubeContracts.Hardware;
using TubeContracts.IO;
using TubeSpeedBaseAlgorithms;
using Brilato.Core;
using Brilato.Core.SystemSettings;




namespace TubeScan
{
    /// <summary>
    /// Holds a registration, a fine-tuning delta and a fine registration precision together as one
    /// event argument.
    /// </summary>
    public class RegistrationUpdatedEventArgs : EventArgs
    {
        public sRegistration Registration;
        public sRegistration FineTuningDelta;
        public double FineRegistrationPrecision;
    }

    /// <summary>
    /// Referenz Histogramm wird ab jetzt Erzeugt, wenn eine Abzeichnung neu geladen wird. Die Referenzabzeichnung und aktuelle Abzeichnungen, werden mit den Referenzhistogrammen verglichen.
    /// </summary>
    partial class RepeatRegistration
    {

        #region Additional Definition


        public const double FINE_REGISTRATION_PRECISION_THRESHOLD = 0.85;
        #endregion Additional Definition

        #region Eventhandling
        /// <summary>
        /// Starting with an empty handler lets the event be raised without a null check, even when
        /// nothing has subscribed.
        /// </summary>
        public event RegistrationUpdatedEventHandler RegistrationUpdated = (a, b) => { };
        #endregion

        #region Local Variables
        /// <summary>
        /// Built with fixed arguments so that it exists before any settings arrive;
        /// ResetDynamicQueues replaces it with one built from the registration settings.
        /// </summary>
        nqToleranceWeightedIntQueue m_DynBestMatchX = new nqToleranceWeightedIntQueue(5,
                                                                                          0,
                                                                                          -2,
                                                                                          2,
                                                                                          1,
                                                                                          5d,
                                                                                          40,
                                                                                          false,
                                                                                          false);
        /// <summary>
        /// Set by UpdateRegistrationPos and cleared by InitWebMove whenever it reallocates the
        /// histogram arrays, because reallocation also replaces the reference histograms with
        /// zeroed arrays.
        /// </summary>
        private bool m_RegistrationReady = false;
        /// <summary>
        /// True only when the SSD, SAD and NCC matchers were set up from the reference, which needs
        /// a repeat taller than the fine-tuning window.
        /// </summary>
        private bool m_RegistrationInitialized = false;
        /// <summary>
        /// X arrays are sized to 2 * WebMovementXMax + HistogramWidth + 8 and Y arrays to the
        /// padded roll repeat height, and the three arrays of each axis are always reallocated
        /// together.
        /// </summary>
        private int[] m_HistogramRefXData;
        private int[] m_HistogramRefYData;
        private int[] HistogramActXData;
        private int[] HistogramActYData;
        private long[] HistogramDif2XData;
        private long[] HistogramDif2YData;


        nqFastNcc64x64 m_FastNcc64x64 = new nqFastNcc64x64();
        IRegistration m_RegistrationSSD = new SumOfSquaredDifferencesAvx2();
        IRegistration m_RegistrationSAD = new SumOfAbsoluteDifferencesAvx2();

        MissedTriggerList m_MissedTriggerList = new MissedTriggerList();

        //Services
        ICameraInfoService m_CameraInfoService = ServiceRegistry.Services[ServiceType.CameraInfo] as ICameraInfoService;
        InspectionService m_InspectionService = ServiceRegistry.Services[ServiceType.LaneData] as InspectionService; //nicht schoen aber notwendig, interface erweitern falls noch oefter notwendig!!
        IReferenceImageProvider m_ReferenceImageService = ServiceRegistry.Services[ServiceType.ReferenceImage] as IReferenceImageProvider;
        IWasteRemovalDetection m_WasteRemovalService = ServiceRegistry.Services[ServiceType.WasteRemoval] as IWasteRemovalDetection;
        IStorageService m_StorageService = ServiceRegistry.Services[ServiceType.Storage] as IStorageService;
        RegistrationSettings m_RegistrationSettings = ServiceRegistry.Settings[SettingsType.Registration] as RegistrationSettings;
        IImageAcquisitionSettings m_AcquisitionSettings = ServiceRegistry.Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;
        IRollSettings m_RollSettings = ServiceRegistry.Settings[SettingsType.Roll] as IRollSettings;
        IHardwareSettings m_HardwareSettings = ServiceRegistry.Settings[SettingsType.Hardware] as IHardwareSettings;

        //Performance Monitoring
        IMeasure m_CoarseRegistrationProcessing = PerfMonService.GetMeasure(MeasureType.AccumulatedTimings, "Coarse Registration Processing", "µs", 1000000, null, "Repeat Processing");
        IMeasure m_FineRegistrationProcessing = PerfMonService.GetMeasure(MeasureType.AccumulatedTimings, "Fine Registration Processing", "µs", 1000000, null, "Repeat Processing");

        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region Methodes

        /// <summary>
        /// Requires the roll and hardware settings objects to implement INotifyPropertyChanged; the
        /// cast result is used directly to subscribe.
        /// </summary>
        public RepeatRegistration()
        {
            //hooking into additional storage/Jobhandling events
            m_StorageService.JobLoad += OnJobLoad;
            (m_RollSettings as INotifyPropertyChanged).PropertyChanged += OnRollSettingsChanged;
            (m_HardwareSettings as INotifyPropertyChanged).PropertyChanged += OnHardwareSettingsChanged;
        }

        public bool RegistrationPositionInvalidated { get; set; }
        /// <summary>
        /// -1 marks that no top line is known yet; OnJobLoad puts both top line fields back to -1.
        /// </summary>
        public long PreviousTopLine = -1;        
        public bool UpdateRegistrationPosition;
        public sRegistration PreviousGoodRegistration;

        public double LastFineRegistrationPrecision = -1;
        public double CurrentFineRegistrationPrecision = -1;
        long currentTopLine = -1;

        private sRegistration m_RegistrationXY;
        public sRegistration Registration { get { return m_RegistrationXY; } }

        /// <summary>
        /// Needs a prepared reference, a non-empty reference image and at least one axis whose
        /// synchronisation is not disabled.
        /// </summary>
        public bool SyncCorrectionEnabled
        {
            get { return m_RegistrationReady 
                    && !m_ReferenceImageService.ReferenceImageInfo.IsEmpty
                    && (!m_RegistrationSettings.DisableYSynchronisation || !m_RegistrationSettings.DisableXSynchronisation); }
        }

        /// <summary>
        /// A pending position update with a reference image present rebuilds everything from that
        /// reference; otherwise only the histogram array sizes are checked. Either way, the work
        /// then goes to the overload that returns the flash, process and view flags as a tuple.
        /// </summary>
        public void RegisterRepeat(ref long processedLines, int repeatCounterTotal, ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot, RepeatSettings repeatSettings,
                                   out bool flashOff, out bool processThisRepeat, out bool viewThisRepeat)
        {
            if (UpdateRegistrationPosition && !repeatSettings.ReferenceImageInfo.IsEmpty)
            {
                // Both flags are cleared before the rebuild starts, so a request raised while the
                // rebuild runs stays pending for the next repeat.
                CrashDiagnostic.Add("RegistrationPositionChanged", string.Format("RepeatCounter: {0}", repeatCounterTotal));
                UpdateRegistrationPosition = false;
                RegistrationPositionInvalidated = false;
                UpdateRegistrationPos(repeatSettings);
            }
            else
            {
                InitWebMove(repeatSettings);
            }
            (flashOff, processThisRepeat, viewThisRepeat)
            = RegisterRepeat(ref processedLines, stripedBitmapRingBufferSnapshot, repeatSettings);
        }

        private void UpdateRegistrationPos(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings)
        {          
            IReferenceRepeatInfo referenceRepeatInfo = repeatSettings.ReferenceImageInfo;       
          
            var referenceBuffer = referenceRepeatInfo.Master;

            // The reference holds two repeats of RowsInUse rows each, so for RowsInUse 300 the
            // checked height is 600.
            int cameraRepeatHeight = referenceRepeatInfo.RowsInUse * 2; 
            // Keeps the fine-tuning window inside the reference. With height 600, window height
            // 128 and zone Y 500, the sum 628 exceeds 600 and zone Y becomes 472; Math.Max stops
            // it going below 0 when the window is taller than the reference.
            if (m_RegistrationSettings.RegistrationSampleZoneY + m_RegistrationSettings.RegistrationFineTuningWindowSizeHeight > cameraRepeatHeight)
            {
                m_RegistrationSettings.RegistrationSampleZoneY = Math.Max(0, cameraRepeatHeight - m_RegistrationSettings.RegistrationFineTuningWindowSizeHeight);
            }
            
            // This has to run before the histogram step, because it creates or grows the arrays
            // that CalculateHistogramOnReference writes into.
            InitWebMove(repeatSettings);

            TubeContracts.Configuration.IRegistrationSettings registrationSettings = repeatSettings[SettingsType.Registration] as TubeContracts.Configuration.IRegistrationSettings;
            TubeContracts.Configuration.IInspectionSettings inspectionSettings = repeatSettings[SettingsType.Inspection] as TubeContracts.Configuration.IInspectionSettings;
            TubeContracts.Configuration.IImageAcquisitionSettings acquisitionSettings = repeatSettings[SettingsType.ImageAcquisition] as TubeContracts.Configuration.IImageAcquisitionSettings;

            ResetDynamicQueues(registrationSettings, acquisitionSettings);

            // Histogram on referenceBuffer 
            CalculateHistogramOnReference(referenceBuffer,                                          
                                           registrationSettings.HistogramLeft,
                                           registrationSettings.HistogramWidth,
                                           referenceRepeatInfo.RowsInUse,
                                           2,
                                           255, 
                                           m_HistogramRefXData, m_HistogramRefYData,
                                           inspectionSettings.NumberOfVisibleExtraLinesBeforeAndAfterRepeat);

            // The reference image service receives copies, so later writes into the local
            // reference arrays do not change what the service holds.
            m_ReferenceImageService.HistogramRefXData = (int[])m_HistogramRefXData.Clone();
            m_ReferenceImageService.HistogramRefYData = (int[])m_HistogramRefYData.Clone();

            m_RegistrationInitialized = false;
            // Fine tuning is prepared only when the reference is taller than the window.
            // m_RegistrationReady is still set afterwards, so histogram registration can work
            // without fine tuning.
            if (cameraRepeatHeight > m_RegistrationSettings.RegistrationFineTuningWindowSizeHeight)
            {
                 m_RegistrationSSD.InitDownSampling(referenceBuffer.MemoryPtr, referenceBuffer.Stride, new Size(referenceBuffer.Width, referenceBuffer.Height),
                                               new Rectangle(registrationSettings.RegistrationSampleZoneX, registrationSettings.RegistrationSampleZoneY, registrationSettings.RegistrationFineTuningWindowSizeWidth,
                                                             registrationSettings.RegistrationFineTuningWindowSizeHeight), registrationSettings.RegistrationFineTuningSearchRadius, false,
                                               registrationSettings.EnableRegistrationFineTuningDownsampling_SSD_SAD);//Fine Tuning Settings

                m_RegistrationSAD.InitDownSampling(referenceBuffer.MemoryPtr, referenceBuffer.Stride, new Size(referenceBuffer.Width, referenceBuffer.Height),
                                            new Rectangle(registrationSettings.RegistrationSampleZoneX, registrationSettings.RegistrationSampleZoneY, registrationSettings.RegistrationFineTuningWindowSizeWidth,
                                                          registrationSettings.RegistrationFineTuningWindowSizeHeight), registrationSettings.RegistrationFineTuningSearchRadius, false,
                                            registrationSettings.EnableRegistrationFineTuningDownsampling_SSD_SAD);//Fine Tuning Settings

                // NCC on referenceBuffer
                m_FastNcc64x64.SetupTemplateImage(referenceBuffer, registrationSettings.RegistrationSampleZoneX, registrationSettings.RegistrationSampleZoneY,
                                                                registrationSettings.RegistrationFineTuningWindowSizeWidth, registrationSettings.RegistrationFineTuningWindowSizeHeight,
                                                                registrationSettings.EnableRegistrationFineTuningNCCWeightedAveraging);
                                                
                m_RegistrationInitialized = true;
            }
            m_RegistrationReady = true;
            
        }

        /// <summary>
        /// Reads the buffer as 32-bit pixels and adds the bytes at bits 0, 8 and 16 of each pixel,
        /// each masked with aHistogramColorMask. The top byte is ignored. Rows start aGridSizeY
        /// lines into the buffer and columns start at aHistogramX. For each column it adds up 2 *
        /// aCameraRepeatHeight rows, and for each of the first repeatCount * aCameraRepeatHeight
        /// rows it adds up the histogram width.
        /// </summary>
        unsafe private static void CalculateHistogramOnReference(IExclusiveNativeBuffer aBuffer, int aHistogramX, int aHistogramW, int aCameraRepeatHeight, int repeatCount, int aHistogramColorMask,
                                                                 int[] aHistogramRefXData, int[] aHistogramRefYData, int aGridSizeY)
        {
            IntPtr b = aBuffer.MemoryPtr;

            int* pBuffer = (int*)b.ToPointer();

            // histograms should be taken with respect to numberOfVisibleExtraLines         
            for (int x = 0; x < aHistogramW; ++x)
            {
                int histoX = 0;
                for (int y = 0; y < 2 * (aCameraRepeatHeight); ++y)
                {
                    // The buffer width is used as the row pitch in pixels, so rows are taken to
                    // have no padding between them.
                    int index = (y + aGridSizeY) * aBuffer.Width + x + aHistogramX;
                    int c = pBuffer[index];
                    int R = (c) & aHistogramColorMask;
                    int G = (c >> 8) & aHistogramColorMask;
                    int B = (c >> 16) & aHistogramColorMask;
                    histoX += (R + G + B);
                }
                aHistogramRefXData[x] = histoX;
            }

            for (int y = 0, j = repeatCount * (aCameraRepeatHeight); y < j; ++y)
            {
                int histoY = 0;
                for (int x = 0; x < aHistogramW; ++x)
                {
                    int index = (y + aGridSizeY) * aBuffer.Width + x + aHistogramX;
                    int c = pBuffer[index];
                    int R = (c) & aHistogramColorMask;
                    int G = (c >> 8) & aHistogramColorMask;
                    int B = (c >> 16) & aHistogramColorMask;
                    histoY += (R + G + B);
                }
                aHistogramRefYData[y] = histoY;
            }
        }

        /// <summary>
        /// Sizes come from the maximum movement and the roll's maximum repeat height, not from the
        /// current repeat. For example, WebMovementXMax 20 and HistogramWidth 100 give 148 X
        /// entries, and MaxCameraRepeatHeight_lines 1000 gives (2000 + 110) * 1.25 + 1 = 2638.5,
        /// truncated to 2638 Y entries.
        /// </summary>
        private void InitWebMove(JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings)
        {
            TubeContracts.Configuration.IRegistrationSettings registrationSettings = repeatSettings[SettingsType.Registration] as TubeContracts.Configuration.IRegistrationSettings;
            TubeContracts.Configuration.IRollSettings rollSettings = repeatSettings[SettingsType.Roll] as TubeContracts.Configuration.IRollSettings;
            // used by fastCalculateXHistogram
            int desiredHistoATPushX = 2 * registrationSettings.WebMovementXMax + registrationSettings.HistogramWidth + 8; // max move left + width + 2*2 pixels + 4 pixels for registration
            int desiredHistoATPushY = (int)((2 * rollSettings.MaxCameraRepeatHeight_lines + 102 + 8) * 1.25 + 1.0);

            bool newSize = false;

            // Arrays only grow; a smaller requirement keeps the existing, larger arrays.
            if (HistogramActXData == null || desiredHistoATPushX > HistogramActXData.Length)
            {
                HistogramActXData = new int[desiredHistoATPushX];
                m_HistogramRefXData = new int[desiredHistoATPushX];
                HistogramDif2XData = new long[desiredHistoATPushX];
                newSize = true;
            }
            if (HistogramActYData == null || desiredHistoATPushY > HistogramActYData.Length)
            {
                HistogramActYData = new int[desiredHistoATPushY];
                m_HistogramRefYData = new int[desiredHistoATPushY];
                HistogramDif2YData = new long[desiredHistoATPushY];
                newSize = true;
            }
            // Fresh arrays hold no reference histogram, so readiness is dropped until
            // UpdateRegistrationPos fills them again.
            if (newSize)
            {
                TubeContracts.Configuration.IImageAcquisitionSettings acquisitionSettings = repeatSettings[SettingsType.ImageAcquisition] as TubeContracts.Configuration.IImageAcquisitionSettings;
                ResetDynamicQueues(registrationSettings, acquisitionSettings);
                m_RegistrationReady = false;
            }
        }

        
        /// <summary>
        /// Rebuilds the X tolerance queue from the registration settings and drops all earlier X
        /// values.
        /// </summary>
        private void ResetDynamicQueues(TubeContracts.Configuration.IRegistrationSettings registrationSettings, TubeContracts.Configuration.IImageAcquisitionSettings acquisitionSettings)
        {
            m_DynBestMatchX = new nqToleranceWeightedIntQueue(registrationSettings.XTQCapacity, registrationSettings.WebMovementXMax, registrationSettings.WebMovementXStart, registrationSettings.WebMovementXStop, registrationSettings.XTQSwitchCount,
                                                                registrationSettings.XTQMedianAcceptableTolerance, registrationSettings.WebMovementXMax, false, false);
        }

      

        /// <summary>
        /// Moves the live sample window sideways by the coarse X shift, so NCC only has to measure
        /// what remains of the offset.
        /// </summary>
        private double fastNCCRegistration(ExclusiveNativeSnapshotBuffer aBuffer, JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings, int aShiftX, out int aRelX, out int aRelY)
        {
            TubeContracts.Configuration.IRegistrationSettings registrationSettings = repeatSettings[SettingsType.Registration] as TubeContracts.Configuration.IRegistrationSettings;

            m_FastNcc64x64.SetupLiveImage(aBuffer, registrationSettings.RegistrationSampleZoneX + aShiftX, registrationSettings.RegistrationSampleZoneY);
            return m_FastNcc64x64.Registration(registrationSettings.DisableXSynchronisation, registrationSettings.DisableYSynchronisation, 0, out aRelX, out aRelY);
        }



        /// <summary>
        /// Finds the coarse X offset by sliding the live column histogram over the reference one,
        /// then finds the coarse Y offset from row histograms taken at that X offset. When no good
        /// registration exists yet, the result is marked MayBeWrong.
        /// </summary>
        private sRegistration CalculateHistogramForSnapshotLong4(
                                                                 bool aFirstGoodRegistrationFound, 
                                                                 ExclusiveNativeSnapshotBuffer aBuffer,
                                                                 JalbeNix.ServiceRegistry.IRepeatSettings repeatSettings)
        {
            TubeContracts.Configuration.IImageAcquisitionSettings acquisitionSettings = repeatSettings[SettingsType.ImageAcquisition] as TubeContracts.Configuration.IImageAcquisitionSettings;
            TubeContracts.Configuration.IRegistrationSettings registrationSettings = repeatSettings[SettingsType.Registration] as TubeContracts.Configuration.IRegistrationSettings;
            TubeContracts.Configuration.IInspectionSettings inspectionSettings = repeatSettings[SettingsType.Inspection] as TubeContracts.Configuration.IInspectionSettings;

            int histogramLeft = registrationSettings.HistogramLeft;
            int histogramWidth = registrationSettings.HistogramWidth;
            bool squaresForHistoX = registrationSettings.HistogramUseSquaresForX;
            bool squaresForHistoY = registrationSettings.HistogramUseSquaresForY;
            int webMovementXMax = registrationSettings.WebMovementXMax;
            int gridSizeY = inspectionSettings.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
            int histoYRegStart = registrationSettings.HistoYRegStart;
            int histoYRegStop = registrationSettings.HistoYRegStop;
            int useRepeatHeight = acquisitionSettings.CameraRepeatHeightCorrected_lines;
            bool MayBeWrong = false;

            // Histogram on actBuffer for later X-SAD                     
            nqBaseAlgorithms.fastCalculateXHistogram(aBuffer, histogramLeft, histogramWidth, webMovementXMax, gridSizeY,
                                               2 * useRepeatHeight, HistogramActXData);
          
            // calculate Sum Of Differences
            // Move X Left to Right
            int desiredHistoDif2X = 2 * webMovementXMax;
            long bestMatchesSAD = long.MaxValue;
            int bestMatchX = 0;
            if (squaresForHistoX)
            {
                // Fills HistogramDif2XData with one difference score for each of the 2 *
                // webMovementXMax candidate shifts, using squared or absolute differences as the
                // settings choose.
                nqBaseAlgorithms.fastCalculateSumOfSquareDiffFromI32ToI64(m_HistogramRefXData, HistogramActXData, desiredHistoDif2X, 0, histogramWidth, HistogramDif2XData);
            }
            else
            {
                nqBaseAlgorithms.fastCalculateSumOfAbsDiffFromI32ToI64(m_HistogramRefXData, HistogramActXData, desiredHistoDif2X, 0, histogramWidth, HistogramDif2XData);
            }
            for (int i = 0; i < desiredHistoDif2X; ++i)
            {
                // The comparison is strict, so when scores are equal the lowest shift index wins.
                if (bestMatchesSAD > HistogramDif2XData[i])
                {
                    bestMatchesSAD = HistogramDif2XData[i];
                    bestMatchX = i;
                }
            }

            // "soft" X-leveler
            if (!m_DynBestMatchX.Push(bestMatchX, (double)bestMatchesSAD))
            {
                bestMatchX = m_DynBestMatchX.LastAcceptedValue;
            }
            
            // Turns the index into a signed shift: with WebMovementXMax 20, index 23 becomes +3
            // and index 0 becomes -20.
            int xShiftForY = bestMatchX - webMovementXMax;            

            // Histogram on actBuffer for later Y-SAD
            int histogrammPushFactor = 0;      
            double pushFactor = 1.25;
            // For useRepeatHeight 400 this gives yBaseInAbs 500, pushHistoY 1000 rows of live
            // histogram and maxPushY 1000 candidate Y shifts.
            int yBaseInAbs = (int)Math.Ceiling(useRepeatHeight * pushFactor);
            double maxPushFactor = pushFactor * 2;
            int maxPushY = (int)Math.Ceiling(useRepeatHeight * maxPushFactor); //For HistoYMax
            int pushHistoY = yBaseInAbs * 2;
            if (!aFirstGoodRegistrationFound)
            {
                nqBaseAlgorithms.fastCalculateYHistogram(aBuffer, histogramLeft, histogramWidth, xShiftForY, gridSizeY,
                                                    pushHistoY, HistogramActYData);
            }
            else
            {                
                // Once a good registration exists, the buffer is shifted back by a quarter repeat,
                // 100 lines for a 400-line repeat. This lets the search also find negative Y
                // offsets.
                histogrammPushFactor =                     
                                        (int)Math.Round(useRepeatHeight * 0.25);
                int desiredPushFactor = histogrammPushFactor;
                aBuffer.Shift(-desiredPushFactor);

                nqBaseAlgorithms.fastCalculateYHistogram(aBuffer, histogramLeft, histogramWidth, xShiftForY, gridSizeY,
                                                  pushHistoY, HistogramActYData);

            }
            
            try
            {
                if (squaresForHistoY)
                {
                    nqBaseAlgorithms.fastCalculateSumOfSquareDiffFromI32ToI64(m_HistogramRefYData, HistogramActYData, maxPushY, histoYRegStart, histoYRegStop, HistogramDif2YData);
                }
                else
                {
                    nqBaseAlgorithms.fastCalculateSumOfAbsDiffFromI32ToI64(m_HistogramRefYData, HistogramActYData, maxPushY, histoYRegStart, histoYRegStop, HistogramDif2YData);
                }
            }
            catch (IndexOutOfRangeException e)
            {
                string message="\r\n"+ string.Format("aHistogramRefYData {0}\r\naHistogramActYData{1}\r\n,useRepeatHeight {2}\r\n,useRepeatHeight * 4 {3}\r\n,HistogramDif2YData {4}"
                    , m_HistogramRefYData.Length
                    , HistogramActYData.Length
                    , useRepeatHeight
                    , useRepeatHeight * 4
                    , HistogramDif2YData.Length)
                    ;
                log.Error(e, message);
                throw new Exception(e.Message + message,e);
            }

            int bestMatchY;            
            if (aFirstGoodRegistrationFound)
            {
                // The buffer is shifted forward again by the same amount so that callers see it at
                // its original position.
                aBuffer.Shift(histogrammPushFactor);//back to origin

                int territoryFactor = (int)Math.Round(useRepeatHeight * 0.5);
                // Only the first half repeat of scores is searched, 200 for 400 lines. Removing
                // the 100-line push gives a result between -100 and 99.
                bestMatchY = FindPeakY(HistogramDif2YData, 0, territoryFactor, out long YMinimumSAD_Peak);
                bestMatchY -= histogrammPushFactor;
            }
            else
            {
                // Without an earlier good match, 1.1 repeats are searched, 440 entries for 400
                // lines, with no push applied.
                int territoryFactor = (int)Math.Round(useRepeatHeight * 1.1);
                MayBeWrong = true;
                bestMatchY = FindPeakY(HistogramDif2YData, 0, territoryFactor, out long YMinimumSAD_Peak);
            }

            int bestMatch = Math.Abs(bestMatchY);
            // An offset of at least 0.9 repeats is reduced by one repeat height and keeps its
            // sign. For a 400-line repeat, 420 becomes 20 and -380 becomes -380 + 400 = 20 in
            // magnitude with a negative sign, giving -20.
            if (Math.Abs(bestMatchY) >= useRepeatHeight * 0.9)
            {
                int sign = Math.Sign(bestMatchY);
                bestMatch -= useRepeatHeight; // incorrectly too much rotation, removing one repeat height
                bestMatchY = sign * bestMatch;
            }

            return new sRegistration { RegX = xShiftForY, RegY = bestMatchY, MayBeWrong = MayBeWrong };
        }

        /// <summary>
        /// Returns the index of the smallest score in [from, to), and the first one when scores are
        /// equal. An empty range returns 0 with the minimum left at long.MaxValue.
        /// </summary>
        private static int/*peak index*/ FindPeakY(long[] aEnergyDensityYSAD, int from, int to, out long YMinimumSAD_Peak)
        {
            YMinimumSAD_Peak = long.MaxValue;
            int bestMatchY = 0;
            for (int i = from; i < to; ++i)
            {
                if (YMinimumSAD_Peak > aEnergyDensityYSAD[i])
                {
                    YMinimumSAD_Peak = aEnergyDensityYSAD[i];
                    bestMatchY = i;
                }
            }
            return bestMatchY;
        }

        #region Event Subscriptions
        private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means that all properties changed, so it resets the
            // queue just like a change to the repeat height.
            switch (e.PropertyName)
            {
                case null:
                case "": // is triggered when all props should be reloaded
                case nameof(m_RollSettings.PhysicalRepeatHeight_mm):
                    ResetDynamicQueues(m_RegistrationSettings, m_AcquisitionSettings);
                    break;
                default:
                    break;
            }
        }

        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case null:
                case "":// is triggered when all props should be reloaded
                case nameof(m_HardwareSettings.StripeCameraResolutionMM):
                    ResetDynamicQueues(m_RegistrationSettings, m_AcquisitionSettings);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Uses the global settings, not a per-repeat snapshot, because no repeat is being
        /// processed at job load.
        /// </summary>
        private void OnJobLoad(IStorage obj)
        {
            //clear the buffers at the end of each job
            ResetDynamicQueues(m_RegistrationSettings, m_AcquisitionSettings);

            //and start some things from scratch
            PreviousTopLine = -1;
            currentTopLine = -1;            
        }
        #endregion
        /// <summary>
        /// Looked up again from the registry on each access; the two timing measures above get
        /// their values from it when an instance is constructed.
        /// </summary>
        static IPerformanceMonitoringService PerfMonService { get { return ServiceRegistry.Services[ServiceType.PerformanceMonitoring] as IPerformanceMonitoringService; } }

        #endregion
    }
}
