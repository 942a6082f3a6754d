/*
 * Holds roll geometry settings whose limits and derived values depend on hardware and scan-mode
 * settings looked up in the service registry. Until Initialize finds both of them, values are
 * stored unclamped and the derived pixel and line properties cannot be computed. After that, the
 * repeat height is kept between 2.0 mm and the configured maximum. Changes to camera resolution or
 * the stripe correction factor are passed on as changes of MaxCameraRepeatHeight_lines. Clone
 * returns an object of a private property-bag type that implements the same interface.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using AuxiliaryFunctions;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.IO;
using TubeContracts.Pattern;
using JalbeNix.ServiceRegistry;
using JalbeNix.Serialization.Xml;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.System)]
    public class RollSettings : NotifyPropertyChanged, IRollSettings, IInitializableSettings, ICloneable
    {
        public IEnumerable<SettingsType> Types => new[] {SettingsType.Roll};
        private int m_ImagesPerLane = 1;
        private int m_MaxRepeatsPerRoll = 262144;
        private double m_PhysicalRepeatHeight_mm = 62;
        private double m_MaxPhysicalRepeatHeight_mm = 650;
        private double m_EagleViewTrackingOffsetMM;
        private int m_MaximumNumberOfRepeatsOverflowAutoresetSeconds = -1;

        private IHardwareSettings m_HardwareSettings;
        private IScanModeInspectionSetting m_ScanModeInspectionSettings;

        [StoreAsUser]
        [Description("Sets the physical repeat height in mm.")]
        public double PhysicalRepeatHeight_mm
        {
            get => m_PhysicalRepeatHeight_mm;
            set
            {
                // Clamping depends on initialization: after Initialize, 1.0 becomes 2.0 and 700
                // becomes 650 with the default maximum. Before it, any value is stored, and
                // Initialize clamps it later. This setter notifies on every assignment, even an
                // unchanged one.
                m_PhysicalRepeatHeight_mm = Initialized ? AuxMath.LimitValue(value, 2.0, m_MaxPhysicalRepeatHeight_mm) : value;
                NotifyPropertyChange();
            }
        }

        /// <summary>
        /// Needs Initialize to have found the hardware settings, which are null before that. The
        /// result is truncated: 62 mm at a resolution of 0.5 gives 124.
        /// </summary>
        public int PhysicalRepeatHeight_px => (int)(m_PhysicalRepeatHeight_mm / m_HardwareSettings.StripeCameraResolutionMM);

        [Description("The maximum physical repeat height in mm.")]
        public double MaxPhysicalRepeatHeight_mm
        {
            get => m_MaxPhysicalRepeatHeight_mm;
            set
            {
                if (m_MaxPhysicalRepeatHeight_mm != value)
                {
                    m_MaxPhysicalRepeatHeight_mm = value;
                    NotifyPropertyChange();
                    // The camera line count is derived from this maximum, so its listeners have to
                    // be told as well.
                    NotifyPropertyChange(nameof(MaxCameraRepeatHeight_lines));
                }

                if (Initialized)
                {
                    // This runs on every set after Initialize, even when the maximum is
                    // unchanged. It re-clamps the current height into 2.0 to max without raising a
                    // change notification.
                    m_PhysicalRepeatHeight_mm = AuxMath.LimitValue(m_PhysicalRepeatHeight_mm, 2.0, m_MaxPhysicalRepeatHeight_mm);
                }
            }
        }

        /// <summary>
        /// Dividing by 1000 turns millimetres into metres: 62 mm times 1000 repeats gives 62.
        /// </summary>
        public double RepeatCountToRepeatLength(long repeatCount) => m_PhysicalRepeatHeight_mm / 1000 * repeatCount;

        [StoreAsUser]
        [Description("The number of images per lane.")]
        public int ImagesPerLane
        {
            get => m_ImagesPerLane;
            set
            {
                // Values outside 1 to 4 are dropped silently with no notification; setting 5
                // leaves the old value in place.
                if (m_ImagesPerLane != value && value > 0 && value <= 4)
                {
                    m_ImagesPerLane = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Allows 1000 entries beyond the repeat limit: the default 262144 gives 263144.
        /// </summary>
        public int MaxDefectStorageEntriesPerRoll => MaxRepeatsPerRoll + 1000;

        [StoreAsUser]
        [Description("The maximum number of repeats per roll.")]
        public int MaxRepeatsPerRoll
        {
            get => m_MaxRepeatsPerRoll;
            set
            {
                if (value != m_MaxRepeatsPerRoll)
                {
                    m_MaxRepeatsPerRoll = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description(" Defines the timeout in seconds for autoreset after the maximum number of repeats is reached. " +
                     "Value = -1 means time counter never expires, if value 0 0, the time counter immediatelly expires (Expo-mode), a value > 0 " +
                     "means time expiration in value seconds")]
        public int MaximumNumberOfRepeatsOverflowAutoresetSecondes
        {
            get => m_MaximumNumberOfRepeatsOverflowAutoresetSeconds;
            set
            {
                if (value != m_MaximumNumberOfRepeatsOverflowAutoresetSeconds)
                {
                    m_MaximumNumberOfRepeatsOverflowAutoresetSeconds = value;
                    NotifyPropertyChange();
                }
            }
        }

        [Description("The eagle view tracking offset in mm, used if cylinder settings are set to 'Single Image'.")]
        public double EagleViewTrackingOffsetMM
        {
            get => m_EagleViewTrackingOffsetMM;
            set
            {
                if (m_EagleViewTrackingOffsetMM != value)
                {
                    m_EagleViewTrackingOffsetMM = value;
                    NotifyPropertyChange();
                }
            }
        }

        /// <summary>
        /// Rounded up, unlike the pixel height: 650 / 0.5 × 1.0 gives 1300. It needs both looked-up
        /// settings, so it must not be read before Initialize succeeds.
        /// </summary>
        public int MaxCameraRepeatHeight_lines => (int)Math.Ceiling(MaxPhysicalRepeatHeight_mm / m_HardwareSettings.StripeCameraResolutionMM * m_ScanModeInspectionSettings.StripeCamera_StaticStripeCorrectionFactor);

        /// <summary>
        /// True only when both registry lookups returned objects of the expected interface types.
        /// </summary>
        public bool Initialized => m_HardwareSettings != null && m_ScanModeInspectionSettings != null;

        /// <summary>
        /// Does nothing once initialized. If a lookup fails, `as` leaves that field null, the
        /// object stays uninitialized, and a later call tries again.
        /// </summary>
        public void Initialize()
        {
            if (Initialized)
            {
                return;
            }

            m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Hardware] as IHardwareSettings;
            m_ScanModeInspectionSettings = ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting;
            if (Initialized)
            {
                // These handlers only re-announce MaxCameraRepeatHeight_lines;
                // PhysicalRepeatHeight_px is not re-announced when the resolution changes.
                m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
                m_ScanModeInspectionSettings.PropertyChanged += OnScanModeInspectionSettingsChanged;
                // Clamps any height stored before initialization, writing the field directly so no
                // notification is raised.
                m_PhysicalRepeatHeight_mm = AuxMath.LimitValue(m_PhysicalRepeatHeight_mm, 2.0, m_MaxPhysicalRepeatHeight_mm);
            }
        }

        private void OnScanModeInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IScanModeInspectionSetting.StripeCamera_StaticStripeCorrectionFactor))
            {
                NotifyPropertyChange(nameof(MaxCameraRepeatHeight_lines));
            }
        }

        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IHardwareSettings.StripeCameraResolutionMM))
            {
                NotifyPropertyChange(nameof(MaxCameraRepeatHeight_lines));
            }
        }

        /// <summary>
        /// The returned object has no registry links and no clamping, and its derived values are
        /// plain stored numbers that do not follow later changes to this instance.
        /// </summary>
        public object Clone()
        {
            RollSettingsClone clone = new RollSettingsClone();
            AuxiliaryFunctions.Reflection.AssignFromOther(this, clone);
            return clone;
        }

        /// <summary>
        /// A flat property bag used as the clone type. Its repeat-length method uses the same
        /// formula as the original, applied to its own stored height.
        /// </summary>
        private class RollSettingsClone : BaseSettingsClone, IRollSettings
        {
            public double PhysicalRepeatHeight_mm { get; set; }

            public int PhysicalRepeatHeight_px { get; set; }

            public double MaxPhysicalRepeatHeight_mm { get; set; }

            public int ImagesPerLane { get; set; }

            public int MaxDefectStorageEntriesPerRoll { get; set; }

            public int MaxRepeatsPerRoll { get; set; }

            public int MaxImagesPerLane { get; set; }

            public double EagleViewTrackingOffsetMM { get; set; }

            public int MaxCameraRepeatHeight_lines { get; set; }

            public int MaximumNumberOfRepeatsOverflowAutoresetSecondes { get; set; }

            public double RepeatCountToRepeatLength(long repeatCount) => PhysicalRepeatHeight_mm / 1000 * repeatCount;
        }
    }
}
