/*
 * Tracks how many lines each camera has acquired against how many inspection has processed, and
 * estimates machine speed from stripe arrival times. NewStripeArrived adds each camera's lines,
 * compares camera 0's lag with three thresholds to raise an overrun or LED-reset event, and pushes
 * one timestamp into each of three timing queues. RepeatProcessed advances the processed counters
 * that LineLag subtracts. Both settings objects are read from the registry once, at construction;
 * if an entry is not of the expected interface, the `as` cast leaves that field null.
 */
namespace Brilato.Core
{
    public class nqStatistics
    {

        #region Private Members
        //Average Machine Speed Statistic
        private long[] _accumulatedLines = new long[16];
        /// <summary>
        /// Constructed with 16 and fed Stopwatch ticks; the hardware queues below get the caller's
        /// timestamps, the short one constructed with 4.
        /// </summary>
        private TubeSystem.nqAverageStatisticLongTimingQueue LongQueueNewStripeArrivedComputerTimestamps = new TubeSystem.nqAverageStatisticLongTimingQueue(16);
        private TubeSystem.nqAverageStatisticULongTimingQueue LongQueueNewStripeArrivedHardwareTimestamps = new TubeSystem.nqAverageStatisticULongTimingQueue(16);
        private TubeSystem.nqAverageStatisticULongTimingQueue ShortQueueNewStripeArrivedHardwareTimestamps = new TubeSystem.nqAverageStatisticULongTimingQueue(4);

        //Lines in Buffer Statistic
        private long maxUnprocessedLinesMessage = 0;

        /// <summary>
        /// Stays null when no performance monitoring service is registered, which is why
        /// NewStripeArrived calls it with ?.
        /// </summary>
        PerformanceMonitoring.IMeasure m_lineLagCounter;

        //add statisitic Settings
        private TubeContracts.Configuration.IImageAcquisitionSettings m_ImageAcquisitionSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.AcquiredImageAcquisitionSettings] as TubeContracts.Configuration.IImageAcquisitionSettings;
        private TubeContracts.Configuration.IScanModeInspectionSetting m_ScanModeInspectionSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.AcquiredScanModeInspectionSetting] as TubeContracts.Configuration.IScanModeInspectionSetting;
        #endregion


        #region Public Fields and Properties
        static readonly double stopwatchFrequency_ticks_per_sec = System.Diagnostics.Stopwatch.Frequency;
        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so dividing by 1000 gives ticks per
        /// millisecond.
        /// </summary>
        static readonly double stopwatchFrequency_ticks_per_ms = System.Diagnostics.Stopwatch.Frequency / 1000d;
        /// <summary>
        /// Hardware timestamps are treated as 10000 ticks per millisecond.
        /// </summary>
        static readonly double hardwareFrequency_ticks_per_ms = 10000;

        public delegate void NewDataOverrunDelegate(long acquiredLines, long processedLines, long maxPendingLinesWarn, long maxPendingLinesCritical, long maxPendingLinesMessage);
        public delegate void NewMinAverageMaxStatisticDelegate(long min, double average, long max);
        public delegate void ResetStatusLedDelegate();

        public event NewDataOverrunDelegate NewDataOverrunEvent;
        public event ResetStatusLedDelegate ResetStatusLedEvent;

        public long LinesWaitingForBeeingProcessed = 0;
        #endregion


        #region Public Members
        public nqStatistics(int maxUnprocessedLinesMessage)
        {
            this.maxUnprocessedLinesMessage = maxUnprocessedLinesMessage;

            // The type pattern both checks and casts; any other registry value skips the
            // assignment.
            if (JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.PerformanceMonitoring] is PerformanceMonitoring.IPerformanceMonitoringService myIPerformanceMonitoringService)
                m_lineLagCounter = myIPerformanceMonitoringService.GetMeasure(PerformanceMonitoring.MeasureType.StripesArrived_LinesInBuffer_LinesBuffered, "Average Number of Lines in Buffer", "Lines", 1d, null, "NormalInspectionTask(Stripes Arrived)");
        }

        private double ComputerBasedLongAverageMachineSpeed_m_per_sec
        {
            get
            {
                // mm/stripe × ticks/ms × stripes/tick gives mm/ms, which equals m/s. Example: 2 mm
                // stripes, one stripe per 10000 ticks (1e-4) and factor 1 give 2 × 10000 × 1e-4 =
                // 2 m/s on the hardware clock.
                double speed = m_ScanModeInspectionSettings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe//stripe height[mm/stripe]
                               * stopwatchFrequency_ticks_per_ms //frequency[ticks / ms]
                               * LongQueueNewStripeArrivedComputerTimestamps.EntriesPerTick //stripes / arrived between two timstamps
                               * m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor; //correction factor                    

                return speed;
            }
        }

        private double HardwareBasedLongAverageMachineSpeed_m_per_sec
        {
            get
            {
                double speed = m_ScanModeInspectionSettings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe//stripe height[mm/stripe]
                               * hardwareFrequency_ticks_per_ms //frequency[ticks / ms]
                               * LongQueueNewStripeArrivedHardwareTimestamps.EntriesPerTick //stripes / arrived between two timstamps
                               * m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor; //correction factor                    

                return speed;
            }
        }

        /// <summary>
        /// Same formula as the long hardware speed, but over the queue constructed with 4 instead
        /// of 16.
        /// </summary>
        public double HardwareBasedShortAverageMachineSpeed_m_per_sec
        {
            get
            {
                double speed = m_ScanModeInspectionSettings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe//stripe height[mm/stripe]
               * hardwareFrequency_ticks_per_ms //frequency[ticks / ms]
                * ShortQueueNewStripeArrivedHardwareTimestamps.EntriesPerTick //stripes / arrived between two timstamps
                 * m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor; //correction factor                    

                return speed;
            }
        }

        public double AverageMachineSpeed_m_per_sec
        {
            get
            {
                // The system setting picks the hardware or Stopwatch clock; the short hardware
                // queue is never used here.
                double speed = GD.SystemSettings.UseHardwareBasedTimingStatistic ? HardwareBasedLongAverageMachineSpeed_m_per_sec : ComputerBasedLongAverageMachineSpeed_m_per_sec;

                return speed;
            }
        }

        public int RepeatsWaitingForBeeingProcessed
        {
            // The cast applies to the field read through GD.Statistic before dividing, and the
            // division truncates: 2500 lines with a 1000-line repeat give 2. A zero repeat height
            // throws DivideByZeroException.
            get { return (int)GD.Statistic.LinesWaitingForBeeingProcessed / (m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines); }
        }


        public long AccumulatedLines0 { get { return AccumulatedLines[0]; } }

        public long[] AccumulatedLines { get { return _accumulatedLines; } }

        public long LastProcessedLines { get; private set; }
        public long LastPassedLines { get; private set; }
        public long CurrentLastProcessedLines { get; private set; }

        public long ProcessedLines { get; private set; }
        public long PassedLines { get; private set; }
        public long CurrentProcessedLines { get; private set; }

        /// <summary>
        /// Uses only camera 0's total; goes negative if more lines are reported processed than
        /// acquired.
        /// </summary>
        public long LineLag { get { return AccumulatedLines[0] - ProcessedLines; } }


        /// <summary>
        /// Leaves ProcessedLines untouched, so LineLag is not affected.
        /// </summary>
        public void ResetCurrentLastProcessedLinesCounters()
        {
            CurrentLastProcessedLines = 0;
            CurrentProcessedLines = 0;
        }

        /// <summary>
        /// Called when a new stripe arrived at the inspection PC
        /// </summary>
        /// <param name="aMissedTriggers">Array(number of cameras)</param>
        public void NewStripeArrived(int[] aMissedTriggers, ulong hardwareTimestamp, int[] acquiredLines, int cams)
        {
            // aMissedTriggers and the caller-owned acquiredLines must each hold at least `cams`
            // entries; acquiredLines is overwritten as output.
            for (int i = 0; i < cams; i++)
            {
                // Each missed trigger counts as one more stripe of lines: a 512-line stripe with 2
                // missed triggers adds 1536.
                acquiredLines[i] = m_ScanModeInspectionSettings.CameraStripeHeight_lines * (1 + aMissedTriggers[i]);
                AccumulatedLines[i] += acquiredLines[i];
            }

            long lag = LineLag;
            // A negative lag or a lag at or above any threshold raises the overrun event;
            // otherwise the LED reset fires only when GD.Production.LEDSet is true.
            if (lag < 0L || lag >= MaxUnprocessedLinesWarn || lag >= MaxUnprocessedLinesCritical || lag >= maxUnprocessedLinesMessage)
            {
                NewDataOverrunEvent?.Invoke(AccumulatedLines0, ProcessedLines, MaxUnprocessedLinesWarn, MaxUnprocessedLinesCritical, maxUnprocessedLinesMessage);
            }
            else
            if (GD.Production.LEDSet) ResetStatusLedEvent?.Invoke();

            // The measure receives the lag after this stripe's lines were added.
            m_lineLagCounter?.AddMeasure(LineLag);

            // One entry per call, regardless of missed triggers.
            LongQueueNewStripeArrivedComputerTimestamps.NewValue(System.Diagnostics.Stopwatch.GetTimestamp());
            LongQueueNewStripeArrivedHardwareTimestamps.NewValue(hardwareTimestamp);
            ShortQueueNewStripeArrivedHardwareTimestamps.NewValue(hardwareTimestamp);
        }

        /// <summary>
        /// Must be called when first camera takes the stripe trigger otherwise timing intervals are not correct
        /// </summary>
        public void SynchroniseStatisticCounters(int cams)
        {
            // Starts at 1 and copies camera 0's total into the other cameras, so all begin from
            // the same count.
            for (int i = 1; i < cams; i++)
            {
                AccumulatedLines[i] = AccumulatedLines[0];
            }
        }

       /// <summary>
       /// Each Last* value is the total before this call, so Total minus Last gives the latest
       /// increment.
       /// </summary>
       public void RepeatProcessed(long numberOfNewlyProcessedLines, int numberOfNewlyPassedLines)
        {
            LastProcessedLines = ProcessedLines;
            ProcessedLines += numberOfNewlyProcessedLines;
            CurrentLastProcessedLines = CurrentProcessedLines;
            CurrentProcessedLines += numberOfNewlyProcessedLines;

            LastPassedLines = PassedLines;
            PassedLines += numberOfNewlyPassedLines;
        }

        /// <summary>
        /// Clears all three timing queues so speed is computed only from stripes arriving
        /// afterward.
        /// </summary>
        public void ResetAverageMachineSpeedStatistic()
        {
            LongQueueNewStripeArrivedComputerTimestamps.Reset();
            LongQueueNewStripeArrivedHardwareTimestamps.Reset();
            ShortQueueNewStripeArrivedHardwareTimestamps.Reset();
        }
        #endregion

        #region Private Members
        private long MaxUnprocessedLinesWarn
        {
            get
            {
                // Example: 1000-line repeat, 2 live-view repeats and 3 for the reference gives
                // 1000 × (2 + 3 + 4) = 9000 lines.
                return m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines
                    * (GD.Production.NumberOfRepeatsToShowInLiveView + GD.SystemSettings.RepeatsInReferenceImageMinus1 + 4);
            }
        }

        private long MaxUnprocessedLinesCritical
        {
            get
            {
                // Three repeats above the warning level: the same example gives 1000 × 12 = 12000
                // lines.
                return m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines
                    * (GD.Production.NumberOfRepeatsToShowInLiveView + GD.SystemSettings.RepeatsInReferenceImageMinus1 + 7);
            }
        }
        #endregion
    }
}
