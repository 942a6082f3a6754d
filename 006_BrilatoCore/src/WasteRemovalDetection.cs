/*
 * Decides, repeat by repeat, whether the web is in a waste section, and raises start and stop
 * events with the signal line that belongs to the camera line where the state changes. A repeat
 * counts as waste when its image is dark and registration failed. Detection runs only while
 * enabled, a state derived from the IO control and rewinder settings and recomputed when either of
 * two watched properties changes. Initialize must run first, because the checks read the settings
 * and services it fetches. InWaste and IsFirstWasteRepeat carry the state from one DetectWaste
 * call to the next.
 */
using Brilato.Core.SystemSettings;
using NLog;
using System;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts;
using TubeContracts.Enums;
using JalbeNix.ServiceRegistry;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core
{
    public class WasteRemovalDetection : IWasteRemovalDetection
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private bool m_enabled;

        /// <summary>
        /// The events start with empty handlers, so they can be raised without a null check.
        /// </summary>
        public event Action<bool> EnabledChanged = (a) => { };
        public event Action<long> OnWasteStart = (a) => { };
        public event Action<long> OnWasteStop = (a) => { };
        public event Action<int> OnWasteThresholdMeasurement = (a) => { };

        private FlashOffDetectionSettings m_FlashOffDetectionSettings;
        private IIOControlSettings m_IOControlSettings;
        private IQLinkRewinderSettings m_RewinderSettings;
        private IImageAcquisitionSettings m_ImageAcquisitionSettings;
        private ICameraInfoService m_CameraInfo;
        private IReferenceImageService m_ReferenceImageService;

        public WasteRemovalDetection()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.WasteRemovalDetection;

        public bool Enabled
        {
            get => m_enabled;
            set
            {
                if (value != m_enabled)
                {
                    m_enabled = value;
                    EnabledChanged(value);
                    log.Info("WasteRemovalDetection.Enabled set to {0}", value);
                }
            }
        }

        public bool InWaste
        {
            get; private set;
        }
        public bool IsFirstWasteRepeat { get; private set; }

        /// <summary>
        /// True when a reference exists and its average grey value is well above the black
        /// threshold: with an average of 100 the limit is 80, so a threshold of 50 passes and 90
        /// fails.
        /// </summary>
        public bool IsReferenceBrightEnough => m_ReferenceImageService.ReferenceImagePresent &&
                                              m_FlashOffDetectionSettings.BlackThreshold
            < 0.8 * GetHistogramAverage(m_ReferenceImageService.HistogramRefXData, m_ReferenceImageService.ReferenceImage.RowsInUse);

        /// <summary>
        /// All six dependencies must be resolved; Initialize subscribes to setting changes only
        /// once this holds.
        /// </summary>
        public bool Initialized =>
            m_FlashOffDetectionSettings != null &&
            m_IOControlSettings != null &&
            m_RewinderSettings != null &&
            m_CameraInfo != null &&
            m_ImageAcquisitionSettings != null &&
            m_ReferenceImageService != null;

        public void Initialize()
        {
            m_CameraInfo = ServiceExtensions.Services[ServiceType.CameraInfoService] as ICameraInfoService;
            m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService;

            ISettingsService settings = ServiceExtensions.Services[ServiceType.SettingsService] as ISettingsService;
            if (settings != null)
            {
                m_FlashOffDetectionSettings = settings[SettingsType.FlashOffDetection] as FlashOffDetectionSettings;
                m_IOControlSettings = settings[SettingsType.IOControl] as IIOControlSettings;
                m_RewinderSettings = settings[SettingsType.Rewinder] as IQLinkRewinderSettings;
                m_ImageAcquisitionSettings = settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;
                if (Initialized)
                {
                    // The subscriptions are made only after every setting was found, and Enabled
                    // is then computed once from the current values.
                    m_IOControlSettings.PropertyChanged += OnPropertyChanged;
                    m_RewinderSettings.PropertyChanged += OnPropertyChanged;
                    ValidateEnabled();
                }
            }
        }

        private void ValidateEnabled()
        {
            // Detection is off only when rewinding is handled separately and the waste rewinder is
            // disabled; every other combination turns it on.
            Enabled = m_IOControlSettings.RewindHandling != RewindHandling.Separate
                                          || m_RewinderSettings.WasteRewinderEnabled;
        }

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Only these two property names cause a re-evaluation; changes to other properties
                // are ignored.
                case nameof(IQLinkRewinderSettings.WorkflowToWasteOffset):
                case nameof(IIOControlSettings.RewindHandling):
                    ValidateEnabled();
                    break;
            }
        }

        /// <summary>
        /// Called once per repeat; it advances the state and returns whether this repeat is waste,
        /// and turning detection off while in waste ends the waste at the next call.
        /// </summary>
        public bool DetectWaste(long cameraLine, double registrationPrecision, int[] histogram, int histogramHeight)
        {
            if (InWaste)
            {
                // The first-repeat flag stays true only for the call that entered waste.
                IsFirstWasteRepeat = false;
                if (!Enabled || !IsWaste(registrationPrecision, histogram, histogramHeight))
                {
                    InWaste = false;
                    // The stop event carries the signal line mapped from this camera line, the
                    // same mapping the start event uses.
                    OnWasteStop(m_CameraInfo.QuerySignalLine(cameraLine));
                    log.Info("WasteRemovalDetection: Stop");
                }
            }
            else // not in Waste
            {
                if (Enabled && IsWaste(registrationPrecision, histogram, histogramHeight))
                {
                    IsFirstWasteRepeat = true;
                    InWaste = true;

                    OnWasteStart(m_CameraInfo.QuerySignalLine(cameraLine));
                    log.Info("WasteRemovalDetection: Start");
                }
            }
            return InWaste;
        }

        private bool IsWaste(double registrationPrecision, int[] histogram, int histogramHeight)
        {
            // Both branches give the same result; with MeasureThreshold the histogram check runs
            // first so a measurement is raised on every call, otherwise it is skipped once
            // registration was found.
            if (m_FlashOffDetectionSettings.MeasureThreshold)
                return IsBlack(histogram, histogramHeight) && !RegistrationFound(registrationPrecision);
            else
                return !RegistrationFound(registrationPrecision) && IsBlack(histogram, histogramHeight);

        }

        private bool RegistrationFound(double registrationPrecision)
        {
            // Strictly greater: a precision equal to the minimum counts as not found.
            return registrationPrecision > m_FlashOffDetectionSettings.MinRegistrationPrecision;
        }

        private bool IsBlack(int[] histogram, int repeatHeight)
        {
            int gwLevel = GetHistogramAverage(histogram, repeatHeight);

            if (m_FlashOffDetectionSettings.MeasureThreshold)
                OnWasteThresholdMeasurement(gwLevel);

            // Inclusive: an average equal to BlackThreshold counts as black.
            return gwLevel <= m_FlashOffDetectionSettings.BlackThreshold;
        }

        /// <summary>
        /// Each bin is divided by three times the repeat height before summing, with integer
        /// division throughout: bins of 3000 and 6000 at a height of 1000 give 1 + 2 = 3, and 3 / 2
        /// = 1. A null or empty histogram gives 0, and a height of 0 with any bins throws
        /// DivideByZeroException.
        /// </summary>
        private static int GetHistogramAverage(int[] histogram, int repeatHeight)
        {
            int sum = 0;
            if (histogram == null || histogram.Length == 0)
                return 0;
            foreach (int e in histogram)
                sum += (e / (3 * repeatHeight));
            return sum / histogram.Length;
        }
    }
}
