using AuxiliaryFunctions;
using AuxiliaryFunctions.Parameters;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using TubeContracts.Configuration;

namespace Brilato.Core.InspectionConfig
{
    /// <summary>
    /// Allows configuration of a scan mode. Note that this class has to match the corresponding Labview class.
    /// </summary>
    public class nqScanModeInspectionSetting : nqBaseInspectionSetting
    {
        #region Public Properties

        private bool backingBarIsAngled = false;
        public bool BackingBarIsAngled
        {
            get { return backingBarIsAngled; }
            set
            {
                if (value != backingBarIsAngled)
                {
                    backingBarIsAngled = value;
                    NotifyPropertyChange(nameof(BackingBarIsAngled));
                }
            }
        }

        /// <summary>
        /// Gets or sets the encoder stripe correction that should be used during image acquisition when this instance of scan mode settings is selected.
        /// </summary>
        /// <value>
        /// The encoder stripe correction in pulses.
        /// </value>
        [Description("Gets or sets the encoder stripe correction that should be used during image acquisition when this instance of scan mode settings is selected.")]
        [Obsolete("Use StripeCamera_EncoderStripeOffset_pulses instead. This one is only used for serialiazation to keep compatibility")]
        public int EncoderStripeCorrection
        {
            // Reads and writes the same backing value as StripeCamera_EncoderStripeOffset_pulses,
            // so the -18..18 clamp applies here too. A change raises notifications under both
            // property names.
            get { return StripeCamera_EncoderStripeOffset_pulses; }
            set
            {
                if (value != StripeCamera_EncoderStripeOffset_pulses)
                {
                    StripeCamera_EncoderStripeOffset_pulses = value;
                    NotifyPropertyChange(nameof(EncoderStripeCorrection));
                }
            }
        }

        private int globalStripeOffset = 0;
        public int GlobalStripeOffset
        {
            get { return globalStripeOffset; }
            set
            {
                if (value != globalStripeOffset)
                {
                    globalStripeOffset = value;
                    NotifyPropertyChange(nameof(GlobalStripeOffset));
                }
            }
        }

        private double m_HeightCompensationFactor = 1.0;
        public double HeightCompensationFactor
        {
            get { return m_HeightCompensationFactor; }
            set
            {
                // The allowed range depends on the run mode. Simulation accepts 0.1 to 10 (zero or
                // negative becomes 0.1). Real hardware is held to 0.9..1.1, so 1.5 is stored as
                // 1.1.
                if (CommandLineParser.UseSimArg.UseSimulation)
                {
                    if (value <= 0.0)
                        value = 0.1;
                    if (value > 10.0)
                        value = 10;
                }
                else
                {
                    value = Math.Min(Math.Max(0.9, value), 1.1);
                }
                // The comparison uses the clamped value. Setting 1.5 while 1.1 is already stored
                // raises no notification.
                if (value != m_HeightCompensationFactor)
                {
                    m_HeightCompensationFactor = value;
                    NotifyPropertyChange(nameof(HeightCompensationFactor));
                }
            }
        }

        private double m_PhysicalStripeHeight_mm = 12;
        public double PhysicalStripeHeight_mm
        {
            get { return m_PhysicalStripeHeight_mm; }
            set
            {
                if (value != m_PhysicalStripeHeight_mm)
                {
                    m_PhysicalStripeHeight_mm = value;
                    NotifyPropertyChange(nameof(PhysicalStripeHeight_mm));
                }
            }
        }

        private int placementOffset_mm = 0;
        public int PlacementOffset_mm
        {
            get { return placementOffset_mm; }
            set
            {
                if (value != placementOffset_mm)
                {
                    placementOffset_mm = value;
                    NotifyPropertyChange(nameof(PlacementOffset_mm));
                }
            }
        }

        private int m_StripeCamera_EncoderStripeOffset_pulses = 0;
        /// <summary>
        /// Kept out of XML. The value is serialized through EncoderStripeCorrection instead, so
        /// renaming either property breaks loading of saved settings.
        /// </summary>
        [XmlIgnore]
        public int StripeCamera_EncoderStripeOffset_pulses
        {
            get { return m_StripeCamera_EncoderStripeOffset_pulses; }
            set
            {
                // Out-of-range values are clamped, not rejected. For example, 25 is stored as 18.
                value = AuxMath.LimitValue(value, -18, 18);
                if (value != m_StripeCamera_EncoderStripeOffset_pulses)
                {
                    m_StripeCamera_EncoderStripeOffset_pulses = value;
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeOffset_pulses));
                }
            }
        }

        /// <summary>
        /// A delimited list of per-camera gains, parsed by DynamicDoubles on every access. The
        /// default holds a single entry of 0.
        /// </summary>
        private string m_stripeDigitalGains = ((double)0).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Determines the digital gain for each individual camera (Matrix Vision cameras only).
        /// </summary>
        /// <value>
        /// The stripe camera digital gain in dB.
        /// </value>
        [Description("Determines the digital gain for each individual camera (Matrix Vision cameras only).")]
        public string StripeCameraDigitalGains
        {
            get { return m_stripeDigitalGains; }
            set
            {
                if (value != m_stripeDigitalGains)
                {
                    m_stripeDigitalGains = value;
                    NotifyPropertyChange(nameof(StripeCameraDigitalGains));
                }
            }
        }

        private int[] m_TraversingCameraSyncLedOffsetX = new int[4];
        /// <summary>
        /// The x coordinates of the sync led positions.
        /// </summary>
        /// <value>
        /// The traversing x of the camera sync led.
        /// </value>
        [Description("The x coordinates of the sync led positions.")]
        public int[] TraversingCameraSyncLedOffsetX
        {
            get { return m_TraversingCameraSyncLedOffsetX; }
            set
            {
                // Arrays that are null or not exactly 4 long are silently ignored, and the old
                // value is kept.
                if (value == null || value.Length != 4)
                    return;
                // Only the reference is compared. Assigning a different array with the same
                // contents still raises a notification, while editing the stored array in place
                // raises none.
                if (value == m_TraversingCameraSyncLedOffsetX)
                    return;
                m_TraversingCameraSyncLedOffsetX = value;
                NotifyPropertyChange(nameof(TraversingCameraSyncLedOffsetX));
            }
        }

        private int[] m_TraversingCameraSyncLedOffsetY = new int[4];
        /// <summary>
        /// The y coordinates of the sync led positions.
        /// </summary>
        /// <value>
        /// The traversing yof the camera sync led.
        /// </value>
        [Description("The y coordinates of the sync led positions.")]
        public int[] TraversingCameraSyncLedOffsetY
        {
            get { return m_TraversingCameraSyncLedOffsetY; }
            set
            {
                if (value == null || value.Length != 4)
                    return;
                if (value == m_TraversingCameraSyncLedOffsetY)
                    return;
                m_TraversingCameraSyncLedOffsetY = value;
                NotifyPropertyChange(nameof(TraversingCameraSyncLedOffsetY));
            }
        }

        private string m_stripeOffsets = ((int)0).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Gets or sets, for each camera, the number of lines by which its AOI should be shifted from the center.
        /// </summary>
        /// <value>
        /// The stripe camera offsets in lines.
        /// </value>
        [Description("Gets or sets, for each camera, the number of lines by which its AOI should be shifted from the center.")]
        public string StripeOffsets
        {
            get { return m_stripeOffsets; }
            set
            {
                if (value != m_stripeOffsets)
                {
                    m_stripeOffsets = value;
                    NotifyPropertyChange(nameof(StripeOffsets));
                }

                // Runs on every assignment, including an unchanged value, so
                // StripeOffsetsToProcess is always refreshed, including when the XML deserializer
                // sets this property.
                StripeOffsetsToProcess = StripeOffsetsAsList.AsArray(16);
            }
        }

        /// <summary>
        /// The stripe offsets which are to be processed, one per stripe camera.
        /// </summary>
        [XmlIgnore]
        internal int[] StripeOffsetsToProcess { get; private set; }

        #endregion

        #region Private Properties

        /// <summary>
        /// Each read builds a new list from the string. Edits to that list only take effect when it
        /// is assigned back.
        /// </summary>
        private DynamicDoubles DigitalGainsAsList
        {
            get
            {
                return new DynamicDoubles(StripeCameraDigitalGains);
            }
            set
            {
                StripeCameraDigitalGains = value?.ToString();
            }
        }

        private DynamicIntegers StripeOffsetsAsList
        {
            get
            {
                return new DynamicIntegers(StripeOffsets);
            }
            set
            {
                StripeOffsets = value?.ToString();
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the stripe camera digital gain for the given camera.
        /// </summary>
        /// <param name="cameraIndex">Index of the stripe camera.</param>
        /// <returns></returns>
        public double GetDigitalGain(int cameraIndex)
        {
            return DigitalGainsAsList[cameraIndex];
        }

        /// <summary>
        /// Sets the stripe camera digital gain for the given camera.
        /// </summary>
        /// <param name="cameraIndex">Index of the stripe camera.</param>
        /// <param name="gain">The gain.</param>
        public void SetDigitalGain(int cameraIndex, double gain)
        {
            DynamicDoubles list = DigitalGainsAsList;
            list[cameraIndex] = gain;
            DigitalGainsAsList = list;
        }

        /// <summary>
        /// Gets the stripe offset for the given camera.
        /// </summary>
        /// <param name="cameraIndex">Index of the stripe camera.</param>
        /// <returns></returns>
        public int GetStripeOffset(int cameraIndex)
        {
            return StripeOffsetsAsList[cameraIndex];
        }

        /// <summary>
        /// Sets the stripe offset for the given camera.
        /// </summary>
        /// <param name="cameraIndex">Index of the stripe camera.</param>
        /// <param name="stripeOffset">The stripe offset.</param>
        public void SetStripeOffset(int cameraIndex, int stripeOffset)
        {
            DynamicIntegers list = StripeOffsetsAsList;
            list[cameraIndex] = stripeOffset;
            StripeOffsetsAsList = list;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Initialize()
        {
            // Guards against registering the weak handlers twice. The method is called from the
            // constructor and may also be called later.
            if (m_Initialized)
                return;

            m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Std_Hardware] as HardwareSettings;
            m_StripeCameraSettings = ServiceExtensions.Settings[SettingsType.Std_StripeCamera] as StripeCameraSettings;

            // If either settings object is not available yet, the instance stays uninitialized, so
            // a later call can retry.
            if ((m_HardwareSettings != null) && (m_StripeCameraSettings != null))
            {
                WeakEventManager<System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.PropertyChangedEventArgs>.AddHandler(m_HardwareSettings, "PropertyChanged", OnHardwareSettingsChanged);
                WeakEventManager<System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.PropertyChangedEventArgs>.AddHandler(m_StripeCameraSettings, "PropertyChanged", OnStripeCameraSettingsChanged);

                // Each of the 16 stripes defaults to the sensor width minus a padding of
                // DEFAULT_PADDING on both sides. For a 2048 px sensor that is 2048 - 120 = 1928.
                StripeWidthNumberOfUsedPixels = Enumerable.Repeat(m_StripeCameraSettings.StripeCameraSensorWidthPX - DEFAULT_PADDING * 2, 16).ToArray();

                m_Initialized = true;
            }
        }

        #endregion

        #region Private Members

        private int m_StripeWidthTotalNumberOfUsedPixels;
        private int m_StripeWidthTotalNumberOfUnusedPixels;
        private bool m_MinimizeStripeWidth;
        private bool m_Initialized;
        private int[] m_stripeWidthNumberOfUsedPixels;
        private int[] m_leftPaddings = Enumerable.Repeat(DEFAULT_PADDING, 16).ToArray();
        private const int DEFAULT_PADDING = 60;
        /// <summary>
        /// Field initializers run before the constructor, so these are already resolved when
        /// property setters run during construction. Initialize resolves them again.
        /// </summary>
        private HardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.Std_Hardware] as HardwareSettings;
        private StripeCameraSettings m_StripeCameraSettings = ServiceExtensions.Settings[SettingsType.Std_StripeCamera] as StripeCameraSettings;

        #endregion

        #region Public Creators

        public nqScanModeInspectionSetting()
        {
            Initialize();
        }

        #endregion

        #region Private event Handlers

        private void OnStripeCameraSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // The scan mode's stripe width total also depends on the stripe camera width, so these should be re-checked
            // whenever the scanCamWidth changes, which should be an infrequent event.
            switch (e.PropertyName)
            {
                // A null or empty property name means that all properties changed, so the
                // dependent value is re-announced.
                case null:
                case "":
                case nameof(m_StripeCameraSettings.StripeCameraSensorWidthPX):
                    NotifyPropertyChange(nameof(AlignedStripeWidthTotalNumberOfUsedPixels));
                    break;
            }
        }

        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // The used-pixel total sums only the first NumberOfStripeCamerasExpected stripes,
                // so it must be recomputed when that count changes.
                case null:
                case "":
                case nameof(m_HardwareSettings.NumberOfStripeCamerasExpected):
                    {
                        UpdateStripeWidthTotalNumberOfUsedPixels();
                    }
                    break;
            }
        }

        #endregion

        #region Public Members
        /// <summary>
        /// The calculated sum of stripe widths, the scan mode setting only.
        /// </summary>
        [XmlIgnore]
        public int StripeWidthTotalNumberOfUsedPixels
        {
            get { return m_StripeWidthTotalNumberOfUsedPixels; }
            set
            {
                if (value != m_StripeWidthTotalNumberOfUsedPixels)
                {
                    // The aligned value is read before the store, so the change can be detected
                    // afterwards. It depends on this total only while MinimizeStripeWidth is set.
                    int alignedStripeWidthTotalNumberOfUsedPixels = AlignedStripeWidthTotalNumberOfUsedPixels;

                    m_StripeWidthTotalNumberOfUsedPixels = value;
                    NotifyPropertyChange(nameof(StripeWidthTotalNumberOfUsedPixels));

                    // If these change, then these calculated valeus need updating:
                    if (MinimizeStripeWidth && alignedStripeWidthTotalNumberOfUsedPixels != AlignedStripeWidthTotalNumberOfUsedPixels)
                    {
                        NotifyPropertyChange(nameof(AlignedStripeWidthTotalNumberOfUsedPixels));
                    }
                }
            }
        }

        /// <summary>
        /// Specifies whether or not the stripe width should be dynamically determined.
        /// </summary>
        [Description("If enabled, the stripe width of the ring buffer is calculated dynamically.")]
        public bool MinimizeStripeWidth
        {
            get { return m_MinimizeStripeWidth; }
            set
            {
                if (value != m_MinimizeStripeWidth)
                {
                    // Skipped while the hardware settings are still missing, for example during
                    // deserialization into a half-built object.
                    int alignedStripeWidthTotalNumberOfUsedPixels = m_HardwareSettings != null ? AlignedStripeWidthTotalNumberOfUsedPixels : 0;

                    m_MinimizeStripeWidth = value;
                    NotifyPropertyChange(nameof(MinimizeStripeWidth));

                    // This gets called during construction of the object, while AlignedStripeWidthTotalNumberOfUsedPixels isn't yet
                    // ready for full calculation.
                    if (m_HardwareSettings != null && alignedStripeWidthTotalNumberOfUsedPixels != AlignedStripeWidthTotalNumberOfUsedPixels)
                    {
                        StripeWidthTotalNumberOfUnusedPixels = AlignedStripeWidthTotalNumberOfUsedPixels - StripeWidthTotalNumberOfUsedPixels;
                        NotifyPropertyChange(nameof(AlignedStripeWidthTotalNumberOfUsedPixels));
                    }
                }
            }
        }

        /// <summary>
        /// The size of the image, from hardware FOX.
        /// </summary>
        [XmlIgnore]
        public int AlignedStripeWidthTotalNumberOfUsedPixels
        {
            get
            {
                int GetAlignedWidth(int desiredWidth)
                {
                    // Rounds up to the next multiple of 128. For example, 1928 becomes 1920 + 128
                    // = 2048, and 2048 stays 2048.
                    int rest = desiredWidth & 127;
                    if (rest != 0)
                        return desiredWidth + 128 - rest;
                    return desiredWidth;
                }

                // When minimizing, the width is the sum of the used pixels. Otherwise it is the
                // full sensor width sum.
                if (MinimizeStripeWidth)
                    return GetAlignedWidth(m_StripeWidthTotalNumberOfUsedPixels);
                else
                    return GetAlignedWidth(m_StripeCameraSettings.StripeCameraSensorWidthSumPX);
            }
        }

        /// <summary>
        /// The stripe width padding for this scan mode.
        /// </summary>
        [XmlIgnore]
        public int StripeWidthTotalNumberOfUnusedPixels
        {
            get { return m_StripeWidthTotalNumberOfUnusedPixels; }
            set
            {
                if (value != m_StripeWidthTotalNumberOfUnusedPixels)
                {
                    m_StripeWidthTotalNumberOfUnusedPixels = value;
                    NotifyPropertyChange(nameof(StripeWidthTotalNumberOfUnusedPixels));
                }
            }
        }

        /// <summary>
        /// Gets or sets the stripe width number of used pixels as explained in the hardware manual page 4-21.
        /// </summary>
        /// <value>
        /// The array for the number of used pixels per stripe camera.
        /// </value>
        [Description("The array for the number of used pixels per stripe camera.")]
        public int[] StripeWidthNumberOfUsedPixels
        {
            get { return m_stripeWidthNumberOfUsedPixels; }
            set
            {
                // Only called once the lengths are known to match, so the index is always within
                // both arrays.
                bool ArraysDifferent()
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        if (value[i] != m_stripeWidthNumberOfUsedPixels[i])
                            return true;
                    }
                    return false;
                }

                if (value != null)
                    if ((m_stripeWidthNumberOfUsedPixels == null) || (value.Length != m_stripeWidthNumberOfUsedPixels.Length) || ArraysDifferent())
                    {
                        // A copy is stored, so later changes to the caller's array do not bypass
                        // this setter.
                        m_stripeWidthNumberOfUsedPixels = (int[])value.Clone();
                        UpdateStripeWidthTotalNumberOfUsedPixels();
                        NotifyPropertyChange(nameof(StripeWidthNumberOfUsedPixels));
                    }
            }
        }

        /// <summary>
        /// Gets or sets an array for padding left of the stripe, in pixels.
        /// </summary>
        /// <value>
        /// The array for left paddings.
        /// </value>
        [Description("The array for left paddings.")]
        public int[] LeftPaddings
        {
            get { return m_leftPaddings; }
            set
            {
                bool ArraysDifferent()
                {
                    for (int i = 0; i < value.Length; i++)
                    {
                        if (value[i] != m_leftPaddings[i])
                            return true;
                    }
                    return false;
                }

                if (value != null)
                    if ((m_leftPaddings == null) || (value.Length != m_leftPaddings.Length) || ArraysDifferent())
                    {
                        m_leftPaddings = (int[])value.Clone();
                        NotifyPropertyChange(nameof(LeftPaddings));
                    }
            }
        }


        public void SetPadding(int cameraIndex, int padding, int usedWidth)
        {
            // Writes straight into the stored arrays, bypassing their setters, which is why the
            // totals and notifications are handled by hand below. The index must be within both
            // arrays.
            LeftPaddings[cameraIndex] = padding;
            StripeWidthNumberOfUsedPixels[cameraIndex] = usedWidth;
            UpdateStripeWidthTotalNumberOfUsedPixels();

            NotifyPropertyChange(nameof(LeftPaddings));
            NotifyPropertyChange(nameof(StripeWidthNumberOfUsedPixels));
        }

        private void UpdateStripeWidthTotalNumberOfUsedPixels()
        {
            if (m_HardwareSettings != null)
            {
                // Only the first NumberOfStripeCamerasExpected entries count. Take stops early if
                // the array is shorter than that count.
                StripeWidthTotalNumberOfUsedPixels = StripeWidthNumberOfUsedPixels.Take(m_HardwareSettings.NumberOfStripeCamerasExpected).Sum();
                // The unused pixels are the alignment padding. For example, 1928 used pixels
                // aligned to 2048 gives 120 unused.
                StripeWidthTotalNumberOfUnusedPixels = AlignedStripeWidthTotalNumberOfUsedPixels - StripeWidthTotalNumberOfUsedPixels;
            }
        }

        #endregion
    }
}
