/*
 * Tracks how many camera lines have been acquired and processed during inspection, and derives the
 * line lag, an overload flag and the machine speed. It registers itself with the service registry
 * on construction. Initialize looks up four settings objects and the performance monitoring
 * service, and only when all five are found does it subscribe to their changes and cache the
 * warning limits. NewStripeArrived must therefore come after a successful Initialize: it records
 * the acquired counters, checks the lag against the limits and feeds the arrival timestamp into
 * the speed queue. RepeatProcessed advances the processed count that the lag is measured against.
 */
using System;
using System.ComponentModel;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using JalbeNix.ServiceRegistry;
using PerformanceMonitoring;
using TubeSystem;
using nqTimingQueues = TubeSystem.nqAverageStatisticULongTimingQueue;

namespace Brilato.Core
{
    public class StatisticsService : IInitializableService, IStatisticsService, IStatisticsInputService
    {
        /// <summary>
        /// Hardware timestamp ticks per millisecond, used to convert stripes per tick into stripes
        /// per millisecond.
        /// </summary>
        private const double HARDWARE_FREQUENCY_TICKS_PER_MS = 10000.0;

        /// <summary>
        /// The level, in lines of LineLag, above which SystemOverloaded reports true; set by
        /// UpdateWarningLevels.
        /// </summary>
        private int m_SystemOverloadLevel;
        private int m_CameraStripeHeightLines;
        /// <summary>
        /// Millimetres per stripe, times ticks per millisecond, times the correction factor.
        /// Multiplied by stripe arrivals per tick, this gives mm per ms, which equals m/s.
        /// </summary>
        private double m_HardwareBasedSpeedFactor;

        private long m_MaxUnprocessedLinesCritical;

        private long m_MaxUnprocessedLinesWarn;

        private long m_StripedBitmapRingBufferLines;

        private IImageAcquisitionSettings m_ImageAcquisitionSettings;

        private IInspectionSettings m_InspectionSettings;

        private IScanModeInspectionSetting m_ScanModeInspectionSettings;
        private IPerformanceMonitoringService m_PerformanceMonitoringService;
        private DefectViewSettings m_DefectViewSettings;

        public StatisticsService()
        {
            // Registering happens before Initialize, so the service is available in the registry
            // before its dependencies are resolved.
            ServiceExtensions.Register(this);
        }

        public bool Initialized => (m_PerformanceMonitoringService != null)
                                   && (m_ScanModeInspectionSettings != null)
                                   && (m_InspectionSettings != null)
                                   && (m_ImageAcquisitionSettings != null)
                                   && (m_DefectViewSettings != null);

        public void Initialize()
        {
            // Makes repeated calls harmless, so the handlers below are never subscribed twice.
            if (Initialized) return;

            m_ImageAcquisitionSettings =
                ServiceExtensions.Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;

            m_InspectionSettings =
                ServiceExtensions.Settings[SettingsType.Inspection] as IInspectionSettings;

            m_ScanModeInspectionSettings =
                ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;

            m_PerformanceMonitoringService = ServiceExtensions.Services[ServiceType.PerformanceMonitoring] as IPerformanceMonitoringService;

            m_DefectViewSettings = ServiceExtensions.Settings[SettingsType.DefectView] as DefectViewSettings;


            // If any lookup returned null (missing, or of another type), nothing is subscribed and
            // a later call can try again.
            if (Initialized)
            {
                m_LineLagCounter = m_PerformanceMonitoringService.GetMeasure(
                    MeasureType.AverageLineLag,
                    "Average Number of Lines in Buffer",
                    "Lines",
                    1,
                    null,
                    "NormalInspectionTask(Stripes Arrived)");

                m_ImageAcquisitionSettings.PropertyChanged += OnImageAcquisitionSettingsChanged;
                m_InspectionSettings.PropertyChanged += OnInspectionSettingsChanged;
                m_ScanModeInspectionSettings.PropertyChanged += OnScanModeInspectionSettingsChanged;
                m_DefectViewSettings.PropertyChanged += OnDefectViewSettingsChanged;

                m_StripedBitmapRingBufferLines = m_InspectionSettings.StripedBitmapRingBufferLines;
                m_CameraStripeHeightLines = m_ScanModeInspectionSettings.CameraStripeHeight_lines;
                m_HardwareBasedSpeedFactor = m_ScanModeInspectionSettings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe * HARDWARE_FREQUENCY_TICKS_PER_MS * m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor;
                // Must come after the settings fields are set, because it reads three of them.
                UpdateWarningLevels();
            }
        }

        public void Reset()
        {
            // The warning limits, the cached settings and LEDSet are kept.
            for (int i = 0; i < AccumulatedLines.Length; i++)
            {
                AccumulatedLines[i] = 0;
            }
            CurrentLastProcessedLines = 0;
            CurrentProcessedLines = 0;
            ProcessedLines = 0;
            LinesWaitingForBeeingProcessed = 0;
            ResetAverageMachineSpeedStatistic();
        }

        private void OnDefectViewSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DefectViewSettings.NumberOfRepeatsToShowInLiveView):
                    UpdateWarningLevels();
                    break;
            }
        }

        private void OnInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IInspectionSettings.RepeatsInReferenceImageMinus1):
                    UpdateWarningLevels();
                    break;

                case nameof(IInspectionSettings.StripedBitmapRingBufferLines):
                    m_StripedBitmapRingBufferLines = m_InspectionSettings.StripedBitmapRingBufferLines;
                    break;
            }
        }

        private void OnScanModeInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IScanModeInspectionSetting.CameraStripeHeight_lines):
                    m_CameraStripeHeightLines = m_ScanModeInspectionSettings.CameraStripeHeight_lines;
                    break;

                case nameof(IScanModeInspectionSetting.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe):
                case nameof(IScanModeInspectionSetting.StripeCamera_StaticStripeCorrectionFactor):
                    m_HardwareBasedSpeedFactor = m_ScanModeInspectionSettings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe * HARDWARE_FREQUENCY_TICKS_PER_MS * m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor;
                    break;
            }
        }

        private void OnImageAcquisitionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IImageAcquisitionSettings.CameraRepeatHeightCorrected_lines):
                    UpdateWarningLevels();
                    break;
            }
        }

        public long[] AccumulatedLines { get; } = new long[16];
        public long AccumulatedMasterLines => AccumulatedLines[0];
        /// <summary>
        /// Arrival timestamps enter the queue through FillTimeStamps, once per NewStripeArrived, so
        /// EntriesPerTick is the stripe arrival rate.
        /// </summary>
        public double AverageMachineSpeed_m_per_sec => m_HardwareBasedSpeedFactor * LongQueueNewStripeArrivedHardwareTimestamps.EntriesPerTick;
        public long CurrentLastProcessedLines { get; private set; }
        private long CurrentProcessedLines { get; set; }
        /// <summary>
        /// Lines acquired by camera 0 that have not yet been counted by RepeatProcessed.
        /// </summary>
        public long LineLag => AccumulatedMasterLines - ProcessedLines;
        public long ProcessedLines { get; private set; }
        public long LinesWaitingForBeeingProcessed { get; set; }

        public void UpdateWarningLevels()
        {
            m_SystemOverloadLevel =
                m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines *
                (m_DefectViewSettings.NumberOfRepeatsToShowInLiveView + m_InspectionSettings.RepeatsInReferenceImageMinus1 + 3) + 25;
            m_MaxUnprocessedLinesCritical =
                m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines *
                (m_DefectViewSettings.NumberOfRepeatsToShowInLiveView + m_InspectionSettings.RepeatsInReferenceImageMinus1 + 7);
            m_MaxUnprocessedLinesWarn =
                m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines *
                (m_DefectViewSettings.NumberOfRepeatsToShowInLiveView + m_InspectionSettings.RepeatsInReferenceImageMinus1 + 4);
        }

        public bool SystemOverloaded => LineLag > m_SystemOverloadLevel;

        private readonly nqTimingQueues LongQueueNewStripeArrivedHardwareTimestamps
            = new nqTimingQueues(16);

        public void FillTimeStamps(ulong hardwareTimestamp)
        {
            LongQueueNewStripeArrivedHardwareTimestamps.NewValue(hardwareTimestamp);
        }

        public void NewStripeArrived(CamLineCounters lineInfo)
        {
            // AccumulatedLines has 16 slots, so lineInfo may carry at most 16 counters.
            for (int i = 0; i < lineInfo.Counters.Length; i++)
            {
                AccumulatedLines[i] = lineInfo.Counters[i].Stop;
            }

            long lag = lineInfo.Stop - ProcessedLines;
            // A negative lag, or a lag reaching any limit, raises the overrun event. With the
            // limits above, Stop 15000 and 9000 processed give a lag of 6000, which stays below
            // the warning limit unless the ring buffer is 6000 lines or fewer.
            if (lag < 0 ||
                lag >= m_MaxUnprocessedLinesWarn ||
                lag >= m_MaxUnprocessedLinesCritical ||
                lag >= m_StripedBitmapRingBufferLines)
            {
                NewDataOverrunEvent(
                    lineInfo.Stop,
                    ProcessedLines,
                    m_MaxUnprocessedLinesWarn,
                    m_MaxUnprocessedLinesCritical,
                    m_StripedBitmapRingBufferLines);
            }
            else if (LEDSet)
            {
                ResetStatusLedEvent();
            }

            m_LineLagCounter.AddMeasure(lag);

            FillTimeStamps((ulong)lineInfo.TimeStamp);
        }

        public void RepeatProcessed(long numberOfNewlyProcessedLines)
        {
            ProcessedLines += numberOfNewlyProcessedLines;
            // Keeps the previous running total: adding 500 and then 300 from zero leaves Last at
            // 500 and Current at 800.
            CurrentLastProcessedLines = CurrentProcessedLines;
            CurrentProcessedLines += numberOfNewlyProcessedLines;
        }

        public void ResetAverageMachineSpeedStatistic()
        {
            LongQueueNewStripeArrivedHardwareTimestamps.Reset();
        }

        public void ResetCurrentLastProcessedLinesCounters()
        {
            CurrentLastProcessedLines = 0;
            CurrentProcessedLines = 0;
        }

        public void SynchroniseStatisticCounters(int cams)
        {
            // Synchronise counters
            for (int i = 1; i < cams; i++)
            {
                AccumulatedLines[i] = AccumulatedLines[0];
            }
        }

        public ServiceType ServiceType => ServiceType.Statistics;
        public bool LEDSet { get; set; }

        public delegate void NewDataOverrunDelegate(long acquiredLines, long processedLines, long maxPendingLinesWarn, long maxPendingLinesCritical, long maxPendingLinesMessage);

        /// <summary>
        /// Starts with an empty handler so the event can be raised without a null check.
        /// </summary>
        public event NewDataOverrunDelegate NewDataOverrunEvent = (a, b, c, d, e) =>
        {
        };

        public delegate void ResetStatusLedDelegate();

        public event ResetStatusLedDelegate ResetStatusLedEvent = () =>
        {
        };
        private IMeasure m_LineLagCounter;
    }
}
