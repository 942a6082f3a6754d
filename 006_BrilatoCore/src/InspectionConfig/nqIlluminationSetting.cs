/*
 * Holds one inspection set's lighting configuration: which lights (front/white, UV, two back
 * lights) are switched on, and each light's flash delay, flash duration and maximum duration. The
 * delay and duration values are stored as whole microseconds in the public `_us` integer
 * properties, which are the form XML serialization sees. The `TimeSpan` properties marked
 * `XmlIgnore` convert to and from those integers. When a timings calculator can be reached through
 * the IO control service, the delay and duration getters return the calculator's adjusted values
 * rather than the raw stored numbers. Light switches are masked by the hardware capabilities read
 * from the settings registry on every access.
 */
using System;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using JalbeNix.Controller.Contracts;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;

namespace Brilato.Core.InspectionConfig
{
    public class nqIlluminationSetting : nqBaseInspectionSetting, IIlluminationSettings
    {
        /// <summary>
        /// Raw requested states; the public getters AND these with the matching hardware
        /// capability, so a stored true can still read as false.
        /// </summary>
        private bool uvLightEnabled;
        private bool backLight1Enabled;
        private bool backLight2Enabled;

        /// <summary>
        /// Alias for WhiteLightEnabled, excluded from XML so the state is persisted only once.
        /// </summary>
        [XmlIgnore]
        [ForceLogging]
        public bool FrontLightEnabled
        {
            get { return WhiteLightEnabled; }
            set
            {
                // Compares against the hardware-masked getter. On hardware without a main front
                // light, WhiteLightEnabled stays false, so every assignment of true stores the
                // flag and raises a notification again.
                if (WhiteLightEnabled != value)
                {
                    WhiteLightEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// XmlSerializer reads this getter, so on hardware without a main UV light the saved value
        /// is false whatever was requested.
        /// </summary>
        public bool UVLightEnabled
        {
            get { return uvLightEnabled && HardwareSettings.HasMainUVLight; }
            set
            {
                if (uvLightEnabled != value)
                {
                    uvLightEnabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool BackLight1Enabled
        {
            get { return backLight1Enabled && HardwareSettings.HasMainBackLight; }
            set
            {
                if (backLight1Enabled != value)
                {
                    backLight1Enabled = value;
                    NotifyPropertyChange();
                }
            }
        }

        public bool BackLight2Enabled
        {
            get { return backLight2Enabled && HardwareSettings.HasMainBackLight2; }
            set
            {
                if (backLight2Enabled != value)
                {
                    backLight2Enabled = value;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// Every delay property follows the same pattern: the setter stores rounded microseconds
        /// and raises a notification only when the integer changes, while the getter converts back.
        /// </summary>
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan FrontLightFlashDelay
        {
            get
            {
                // With a calculator present, the value read back is whatever GetValidFlashDelay
                // returns for the stored microseconds, so it can differ from what was just
                // assigned. Without one, the plain conversion is returned, for example 1500 µs
                // reads as 1.5 ms.
                return TimingsCalculator != null ?
                    TimingsCalculator.GetValidFlashDelay(WhiteLightFlashDelay_us) :
                    GetSpan(WhiteLightFlashDelay_us);
            }
            set
            {
                // Comparing after conversion means two TimeSpans that round to the same
                // microsecond count do not count as a change.
                var val = ToMicrons(value);
                if (WhiteLightFlashDelay_us != val)
                {
                    WhiteLightFlashDelay_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan UVLightFlashDelay
        {
            get
            {
                return TimingsCalculator != null ?
                    TimingsCalculator.GetValidFlashDelay(UVLightFlashDelay_us) :
                    GetSpan(UVLightFlashDelay_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (UVLightFlashDelay_us != val)
                {
                    UVLightFlashDelay_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan BackLight1FlashDelay
        {
            get
            {
                return TimingsCalculator != null ?
                    TimingsCalculator.GetValidFlashDelay(BackLight1FlashDelay_us) :
                    GetSpan(BackLight1FlashDelay_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (BackLight1FlashDelay_us != val)
                {
                    BackLight1FlashDelay_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan BackLight2FlashDelay
        {
            get
            {
                return TimingsCalculator != null ?
                    TimingsCalculator.GetValidFlashDelay(BackLight2FlashDelay_us) :
                    GetSpan(BackLight2FlashDelay_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (BackLight2FlashDelay_us != val)
                {
                    BackLight2FlashDelay_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// Duration properties store raw microseconds like the delays but resolve them through the
        /// calculator in two steps on read.
        /// </summary>
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan FrontLightFlashDuration
        {
            get
            {
                // The stored value goes first through GetValidInputDurations, is converted back to
                // microseconds, and only then passes to GetNearestFlashDuration; the second call
                // works on the output of the first.
                return TimingsCalculator != null ?
                    TimingsCalculator.GetNearestFlashDuration(
                        GetMicrons(TimingsCalculator.GetValidInputDurations(WhiteLightFlashDuration_us)))
                        : GetSpan(WhiteLightFlashDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (WhiteLightFlashDuration_us != val)
                {
                    WhiteLightFlashDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan UVLightFlashDuration
        {
            get
            {
                return TimingsCalculator != null ?
                    TimingsCalculator.GetNearestFlashDuration(
                        GetMicrons(TimingsCalculator.GetValidInputDurations(UVLightFlashDuration_us)))
                        : GetSpan(UVLightFlashDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (UVLightFlashDuration_us != val)
                {
                    UVLightFlashDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan BackLight1FlashDuration
        {
            get
            {
                return TimingsCalculator != null ?
                    TimingsCalculator.GetNearestFlashDuration(
                        GetMicrons(TimingsCalculator.GetValidInputDurations(BackLight1FlashDuration_us)))
                        : GetSpan(BackLight1FlashDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (BackLight1FlashDuration_us != val)
                {
                    BackLight1FlashDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan BackLight2FlashDuration
        {
            get
            {
                return TimingsCalculator != null ?
                    TimingsCalculator.GetNearestFlashDuration(
                        GetMicrons(TimingsCalculator.GetValidInputDurations(BackLight2FlashDuration_us)))
                        : GetSpan(BackLight2FlashDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (BackLight2FlashDuration_us != val)
                {
                    BackLight2FlashDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        /// <summary>
        /// Persisted offset in microseconds with no limits applied; the TimeSpan wrapper below only
        /// converts it.
        /// </summary>
        public int ExposureTimeOffsetInMicrons { get; set; }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan ExposureTimeOffset
        {
            get
            {
                // Both branches turn microseconds into a span with no adjustment by the
                // calculator; they differ only in which conversion helper is used.
                return TimingsCalculator != null ?
                    TimeSpanExtensions.FromMicrons(ExposureTimeOffsetInMicrons) :
                    GetSpan(ExposureTimeOffsetInMicrons);
            }
            set
            {
                var val = ToMicrons(value);
                if (ExposureTimeOffsetInMicrons != val)
                {
                    ExposureTimeOffsetInMicrons = val;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// The maximum-duration wrappers convert without calculator adjustment, like the exposure
        /// offset. Their setters go through the `_us` properties, which limit the value.
        /// </summary>
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan FrontLightMaxDuration
        {
            get
            {
                return TimingsCalculator != null
                    ? TimeSpanExtensions.FromMicrons(WhiteLightMaxDuration_us)
                    : GetSpan(WhiteLightMaxDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (WhiteLightMaxDuration_us != val)
                {
                    WhiteLightMaxDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }
        [XmlIgnore]
        [ForceLogging]
        public TimeSpan UVLightMaxDuration
        {
            get
            {
                return TimingsCalculator != null
                    ? TimeSpanExtensions.FromMicrons(UVLightMaxDuration_us)
                    : GetSpan(UVLightMaxDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (UVLightMaxDuration_us != val)
                {
                    UVLightMaxDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }

        [XmlIgnore]
        [ForceLogging]
        public TimeSpan BackLight1MaxDuration
        {
            get
            {
                return TimingsCalculator != null
                    ? TimeSpanExtensions.FromMicrons(BackLight1MaxDuration_us)
                    : GetSpan(BackLight1MaxDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (BackLight1MaxDuration_us != val)
                {
                    BackLight1MaxDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }

        [XmlIgnore]
        [ForceLogging]
        public TimeSpan BackLight2MaxDuration
        {
            get
            {
                return TimingsCalculator != null
                    ? TimeSpanExtensions.FromMicrons(BackLight2MaxDuration_us)
                    : GetSpan(BackLight2MaxDuration_us);
            }
            set
            {
                var val = ToMicrons(value);
                if (BackLight2MaxDuration_us != val)
                {
                    BackLight2MaxDuration_us = val;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// The front light starts enabled, while the UV and back-light flags start at false.
        /// </summary>
        private bool frontLightEnabled = true;
        [NoLogging]
        public bool WhiteLightEnabled
        {
            get { return frontLightEnabled && HardwareSettings.HasMainFrontLight; }
            set { frontLightEnabled = value; }
        }
        #region Serialized and defaulted
        /// <summary>
        /// These integers are the serialized form of the delays and durations; each starts at the
        /// shared default converted to microseconds.
        /// </summary>
        public int WhiteLightFlashDelay_us { get; set; } =
            GetMicrons(nqConst.FlashDelayDefault);

        public int UVLightFlashDelay_us { get; set; } =
            GetMicrons(nqConst.FlashDelayDefault);

        public int BackLight1FlashDelay_us { get; set; } =
            GetMicrons(nqConst.FlashDelayDefault);

        public int BackLight2FlashDelay_us { get; set; } =
            GetMicrons(nqConst.FlashDelayDefault);

        public int WhiteLightFlashDuration_us { get; set; } =
            GetMicrons(nqConst.FlashDurationDefault);

        public int UVLightFlashDuration_us { get; set; } =
            GetMicrons(nqConst.FlashDurationDefault);

        public int BackLight1FlashDuration_us { get; set; } =
            GetMicrons(nqConst.FlashDurationDefault);

        public int BackLight2FlashDuration_us { get; set; } =
            GetMicrons(nqConst.FlashDurationDefault);

        /// <summary>
        /// All four lights start from the same UV maximum default. These field initializers do not
        /// go through the limiting setters below.
        /// </summary>
        private int m_WhiteLightMaxDuration_us =
            GetMicrons(nqConst.MaxDurationDefaultUV);

        private int m_UVLightMaxDuration_us =
            GetMicrons(nqConst.MaxDurationDefaultUV);

        private int m_BackLight1MaxDuration_us =
            GetMicrons(nqConst.MaxDurationDefaultUV);

        private int m_BackLight2MaxDuration_us =
            GetMicrons(nqConst.MaxDurationDefaultUV);

        public int WhiteLightMaxDuration_us
        {
            get { return m_WhiteLightMaxDuration_us; }
            set
            {
                // Passes every assignment, including one from XML deserialization, through
                // AuxMath.LimitValue with bounds 0 and the default UV maximum in microseconds.
                m_WhiteLightMaxDuration_us = AuxMath.LimitValue(
                    value, 0, GetMicrons(nqConst.MaxDurationDefaultUV));
            }
        }

        public int UVLightMaxDuration_us
        {
            get { return m_UVLightMaxDuration_us; }
            set
            {
                m_UVLightMaxDuration_us = AuxMath.LimitValue(
                    value, 0, GetMicrons(nqConst.MaxDurationDefaultUV));
            }
        }

        public int BackLight1MaxDuration_us
        {
            get { return m_BackLight1MaxDuration_us; }
            set
            {
                m_BackLight1MaxDuration_us = AuxMath.LimitValue(
                    value, 0, GetMicrons(nqConst.MaxDurationDefaultUV));
            }
        }

        public int BackLight2MaxDuration_us
        {
            get { return m_BackLight2MaxDuration_us; }
            set
            {
                m_BackLight2MaxDuration_us = AuxMath.LimitValue(
                    value, 0, GetMicrons(nqConst.MaxDurationDefaultUV));
            }
        }

        #endregion

        /// <summary>
        /// Uses the TimeSpan extension's rounding when a calculator is available and falls back to
        /// GetMicrons otherwise. Both the calculator check and the conversion are static, so every
        /// instance converts the same way at a given moment.
        /// </summary>
        private static int ToMicrons(TimeSpan value)
        {
            return TimingsCalculator != null ?
                value.ToRoundedMicrons() :
                GetMicrons(value);
        }

        /// <summary>
        /// Converts via milliseconds and rounds to the nearest microsecond: 2.5 ms gives 2.5 × 1000
        /// = 2500.
        /// </summary>
        private static int GetMicrons(TimeSpan span)
        {
            return (int)Math.Round(span.TotalMilliseconds * 1000.0);
        }

        /// <summary>
        /// Divides by 1000.0 so sub-millisecond values survive: 250 µs becomes 0.25 ms.
        /// </summary>
        private static TimeSpan GetSpan(int us)
        {
            return TimeSpan.FromMilliseconds(us / 1000.0);
        }

        #region Initializable
        /// <summary>
        /// Readiness depends only on whether the settings registry currently yields an
        /// IHardwareSettings.
        /// </summary>
        public bool Initialized { get { return HardwareSettings != null; } }
        public void Initialize()
        {
        }
        #endregion

        /// <summary>
        /// Looked up from the registry on every access and shared by all instances; the `as` cast
        /// gives null if the entry is of another type.
        /// </summary>
        private static IHardwareSettings HardwareSettings
        {
            get { return ServiceExtensions.Settings[SettingsType.HardwareSettings] as IHardwareSettings; }
        }

        private static IIOControlService IOControlService
        {
            get { return ServiceExtensions.Services[ServiceType.IOControlService] as IIOControlService; }
        }

        /// <summary>
        /// Null when no IO control service is registered, which selects the fallback conversions
        /// throughout this class.
        /// </summary>
        private static ITimingsCalculator TimingsCalculator
        {
            get { return ((IControllerConfiguration)IOControlService)?.TimingsCalculator; }
        }
    }
}
