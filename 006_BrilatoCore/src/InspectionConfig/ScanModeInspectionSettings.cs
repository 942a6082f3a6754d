/*
 * Keeps the scan mode part of a recipe as a keyed set of nqScanModeInspectionSetting entries, one
 * of them selected, and forwards the read/write properties to that entry. From the selected
 * entry's stripe height and encoder offset, and from the hardware's camera and encoder
 * resolutions, it derives line counts, encoder pulses and correction factors. It re-raises change
 * events for those derived values whenever an input changes. Initialize must run first, because it
 * fetches the hardware and stripe camera settings that the calculations, the migration in AssignAs
 * and the limit checks read. Clone gives a detached snapshot, and the Limit methods clamp proposed
 * values so a stripe stays within 1 to MaxEncoderPulses - 1 pulses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.InspectionConfig
{
    /// <summary>
    /// Stored with recipe settings; the base collection maps each mode key to its
    /// nqScanModeInspectionSetting, and SelectedSettingsSet is the entry that the forwarding
    /// properties read and write.
    /// </summary>
    [StoreIn(StoreIn.RecipeSettings)]
    public class ScanModeInspectionSettings : nqBaseInspectionSettings<nqScanModeInspectionSetting>, IScanModeInspectionSetting, IInitializableSettings, ICloneable
    {
        public ScanModeInspectionSettings()
        {
            // NORMAL is the default selection and the first key that AssignStripeOffsets fills.
            SelectedSettingsKey = "NORMAL";
        }

        /// <summary>
        /// Gets or sets the type (normal or angled) of mechanical backing-bar when this instance of scan mode settings is selected.
        /// For different types of mechanical backing-bar the different white ballence buffer should be used.
        /// </summary>
        [ForceLogging()]
        [Description("Gets or sets the type (normal or angled) of mechanical backing-bar when this instance of scan mode settings is selected." +
                     " For different types of mechanical backing-bar the different white ballence buffer should be used.")]
        [XmlIgnore]
        public bool BackingBarIsAngled
        {
            // Like every forwarding property here, reading or writing goes to the selected entry,
            // so the value reflects whichever mode is selected; XmlIgnore keeps this forwarded
            // copy out of this object's own XML.
            get => SelectedSettingsSet.BackingBarIsAngled;
            set => SelectedSettingsSet.BackingBarIsAngled = value;
        }

        /// <summary>
        /// camera stripe physical height corrected and given in mm
        /// </summary>
        public double CameraCorrectedStripeHeight_mm => CameraPhysicalStripeHeight_mm * HeightCompensationFactor;

        /// <summary>
        /// physical height of stripe in mm to be acquired according to the resolution of the camera.
        /// </summary>
        public double CameraPhysicalStripeHeight_mm => CalcCameraPhysicalStripeHeight_mm(CameraStripeHeight_lines,
            m_HardwareSettings.StripeCameraResolutionMM);

        /// <summary>
        /// height (number of lines) of the stripe that should be acquired with the stripe camera.
        /// </summary>
        public int CameraStripeHeight_lines => CalcCameraStripeHeight_lines(PhysicalStripeHeight_mm,
            m_HardwareSettings.StripeCameraResolutionMM);

        /// <summary>
        /// Gets the encoder resolution for high resolution encoders.
        /// </summary>
        public double EncoderHighResolution_mm => StripeCamera_EncoderResolution_mm / 4;

        /// <summary>
        /// Gets or sets the number of lines by which the AOIs of all cameras commonly
        /// should be shifted from the center.
        /// </summary>
        [ForceLogging()]
        [Description("Gets or sets the number of lines by which the AOIs of all cameras commonly" +
                     " should be shifted from the center.")]
        [XmlIgnore]
        public int GlobalStripeOffset
        {
            get => SelectedSettingsSet.GlobalStripeOffset;
            set => SelectedSettingsSet.GlobalStripeOffset = value;
        }

        /// <summary>
        /// Gets or sets the physical stripe/repeat height compensation factor during image acquisition when
        /// this instance of scan mode settings is selected.
        /// The real value used internally by TubeScan would be also calculated
        /// as 'user value'/'height compensation factor'.
        /// </summary>
        [ForceLogging()]
        [Description("Gets or sets the physical stripe/repeat height compensation factor during image acquisition when" +
                     " this instance of scan mode settings is selected." +
                     "  The real value used internally by TubeScan would be also calculated" +
                     " as 'user value'/'height compensation factor'.")]
        [XmlIgnore]
        public double HeightCompensationFactor
        {
            // Scales the physical height into CameraCorrectedStripeHeight_mm (10 mm with 1.02
            // gives 10.2 mm) and divides StripeCamera_StaticStripeCorrectionFactor.
            get => SelectedSettingsSet.HeightCompensationFactor;
            set => SelectedSettingsSet.HeightCompensationFactor = value;
        }

        /// <summary>
        /// True once Initialize has found both settings objects; the derived properties read
        /// m_HardwareSettings and HandleObsolete reads m_StripeCameraSettings, so both fail with a
        /// NullReferenceException before that.
        /// </summary>
        public bool Initialized => m_HardwareSettings != null && m_StripeCameraSettings != null;

        /// <summary>
        /// Gets or sets the physical stripe height in mm that should be used during image acquisition
        /// when this instance of scan mode settings is selected.
        /// </summary>
        [ForceLogging()]
        [Description("Gets or sets the physical stripe height in mm that should be used during image acquisition" +
                     " when this instance of scan mode settings is selected.")]
        [XmlIgnore]
        public double PhysicalStripeHeight_mm
        {
            // Starting input of the derived chain: it becomes an even line count
            // (CalcCameraStripeHeight_lines) and then encoder pulses, so the height actually
            // acquired can differ slightly from the stored value; LimitPhysicalStripeHeight can
            // clamp a candidate before it is assigned.
            get => SelectedSettingsSet.PhysicalStripeHeight_mm;
            set => SelectedSettingsSet.PhysicalStripeHeight_mm = value;
        }

        /// <summary>
        /// Gets or sets how many millimeter the placement position for a certain scan mode is different
        /// from the scan mode 'NORMAL'; i.e. this value must be always '0' for scan mode 'NORMAL'.
        /// </summary>
        [ForceLogging()]
        [Description("Gets or sets how many millimeter the placement position for a certain scan mode is different" +
                     " from the scan mode 'NORMAL'; i.e. this value must be always '0' for scan mode 'NORMAL'.")]
        [XmlIgnore]
        public int PlacementOffset_mm
        {
            get => SelectedSettingsSet.PlacementOffset_mm;
            set => SelectedSettingsSet.PlacementOffset_mm = value;
        }

        // stripe camera encoder resolution
        /// <summary>
        /// Gets the stripe camera encoder resolution in mm, in TubeScan mostly called 'fine resolution of the encoder'.
        /// </summary>
        public double StripeCamera_EncoderResolution_mm => CalcStripeCamera_EncoderResolution_mm(m_HardwareSettings.EncoderResolution_mm,
            m_HardwareSettings.StripeCamera_EncoderResolution_multiplier);

        /// <summary>
        /// optimal height for one stripe/repeat (corresponding to the scan mode settings) in pulses
        /// </summary>
        public int StripeCamera_EncoderStripeHeight_pulses => CalcStripeCamera_EncoderStripeHeight_pulses(
            CameraPhysicalStripeHeight_mm, StripeCamera_EncoderResolution_mm);

        /// <summary>
        /// optimal height for one stripe/repeat (corresponding to the scan mode settings) plus offset stripe in mm
        /// </summary>
        public double StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe =>
            StripeCamera_EncoderStripeHeightWithOffset_pulses * StripeCamera_EncoderResolution_mm;

        /// <summary>
        /// current 'fine' heigth of one stripe' (camera lenght) in pulses (one pulse of stripe camera laps one edge per encoder revolution),
        /// see also <see cref="StripeCamera_EncoderStripeHeight_pulses"/> and  StripeCamera_StaticStripeCorrectionFactor
        /// </summary>
        public int StripeCamera_EncoderStripeHeightWithOffset_pulses => CalcStripeCamera_EncoderStripeHeightWithOffset_pulses(
            StripeCamera_EncoderStripeHeight_pulses, StripeCamera_EncoderStripeOffset_pulses);

        /// <summary>
        /// Gets the encoder stripe correction that should be used during image acquisition when this instance
        /// of scan mode settings is selected.
        /// The same value as EncoderStripeCorrection and is introduced only
        /// for better code readability.
        /// </summary>
        [ForceLogging()]
        [Description(" Gets the encoder stripe correction that should be used during image acquisition" +
                     " when this instance of scan mode settings is selected." +
                     " The same value as EncoderStripeCorrection and is introduced only for better code readability.")]
        [XmlIgnore]
        public int StripeCamera_EncoderStripeOffset_pulses
        {
            // Added to the computed stripe pulses; with 10 offset pulses on a 200-pulse stripe and
            // a compensation factor of 1.0, StripeCamera_StaticStripeCorrectionFactor is (1 -
            // 10/200) / 1.0 = 0.95, and a 0.1 mm camera resolution corrects to 0.1 / 0.95 ≈ 0.105
            // mm. LimitEncoderOffsetPulses can clamp a new value first.
            get => SelectedSettingsSet.StripeCamera_EncoderStripeOffset_pulses;
            set => SelectedSettingsSet.StripeCamera_EncoderStripeOffset_pulses = value;
        }

        /// <summary>
        /// Gets the corrected stripe camera resolution, the <see cref="StripeCamera_StaticStripeCorrectionFactor"/> is already respected.
        /// </summary>
        public double CorrectedStripeCameraResolutionMM =>
            m_HardwareSettings.StripeCameraResolutionMM / StripeCamera_StaticStripeCorrectionFactor;

        /// <summary>
        /// Factor by which an area(s) of stripe camera image correspondingly should be scaled 
        /// in order to compensate physical/mechanical stripe height compensation offset/correction.
        /// </summary>
        public double StripeCamera_StaticStripeCorrectionFactor
            => (1.0 - (double) StripeCamera_EncoderStripeOffset_pulses /
                StripeCamera_EncoderStripeHeight_pulses) / HeightCompensationFactor;

        /// <summary>
        /// Stores the digital camera gains for one or multiple cameras per scan mode profile.
        /// </summary>
        [ForceLogging()]
        [Description("Stores the digital camera gains for one or multiple cameras per scan mode profile.")]
        [XmlIgnore] 
        public string StripeCameraDigitalGains
        {
            get => SelectedSettingsSet.StripeCameraDigitalGains;
            set => SelectedSettingsSet.StripeCameraDigitalGains = value;
        }

        /// <summary>
        /// effective resolution of one line of the stripe camera in mm.
        /// </summary>
        public double StripeCameraResolution_mm => CameraPhysicalStripeHeight_mm / CameraStripeHeight_lines;

        /// <summary>
        /// This collection is registered for SettingsType.ScanMode only.
        /// </summary>
        public override IEnumerable<SettingsType> Types => new[] { SettingsType.ScanMode };

        /// <summary>
        /// Per-camera arrays from the selected entry; Clone copies both so its snapshot does not
        /// change with later edits to these arrays.
        /// </summary>
        [ForceLogging()]
        [XmlIgnore]
        public int[] TraversingCameraSyncLedOffsetX
        {
            get => SelectedSettingsSet.TraversingCameraSyncLedOffsetX;
            set => SelectedSettingsSet.TraversingCameraSyncLedOffsetX = value;
        }

        [ForceLogging()]
        [XmlIgnore]
        public int[] TraversingCameraSyncLedOffsetY
        {
            get => SelectedSettingsSet.TraversingCameraSyncLedOffsetY;
            set => SelectedSettingsSet.TraversingCameraSyncLedOffsetY = value;
        }

        public int StripeWidthTotalNumberOfUsedPixels
        {
            get => SelectedSettingsSet.StripeWidthTotalNumberOfUsedPixels;
            set => SelectedSettingsSet.StripeWidthTotalNumberOfUsedPixels = value;
        }

        /// <summary>
        /// Read-only here; the value is taken from the selected entry as it stands.
        /// </summary>
        public int AlignedStripeWidthTotalNumberOfUsedPixels =>
            SelectedSettingsSet.AlignedStripeWidthTotalNumberOfUsedPixels;

        public int StripeWidthTotalNumberOfUnusedPixels
        {
            get => SelectedSettingsSet.StripeWidthTotalNumberOfUnusedPixels;
            set => SelectedSettingsSet.StripeWidthTotalNumberOfUnusedPixels = value;
        }

        public bool MinimizeStripeWidth
        {
            get => SelectedSettingsSet.MinimizeStripeWidth;
            set => SelectedSettingsSet.MinimizeStripeWidth = value;
        }

        public int[] StripeWidthNumberOfUsedPixels
        {
            get => SelectedSettingsSet.StripeWidthNumberOfUsedPixels;
            set => SelectedSettingsSet.StripeWidthNumberOfUsedPixels = value;
        }

        /// <summary>
        /// Besides SetPadding, HandleObsolete can overwrite this in every entry from a leftover
        /// global value in StripeCameraSettings.
        /// </summary>
        public int[] LeftPaddings
        {
            get => SelectedSettingsSet.LeftPaddings;
            set => SelectedSettingsSet.LeftPaddings = value;
        }
        

        /// <summary>
        /// Copies the source through the base class, then for recipe storage adds locale defaults,
        /// and finally moves values still held in the global StripeCameraSettings into the mode
        /// entries.
        /// </summary>
        public override void AssignAs(object source, StoreIn storeIn)
        {
            base.AssignAs(source, storeIn);

            if (storeIn == StoreIn.RecipeSettings)
            {
                LocaleChecker.AddDefaults(this);
            }

            // Runs for every storage kind and after the copy, so migrated global values replace
            // what the source supplied for those fields; it needs Initialize to have set
            // m_StripeCameraSettings.
            HandleObsolete();
        }

        /// <summary>
        /// Each block runs only while its global value is non-null and sets it to null when done,
        /// so the migration happens once and later calls skip it.
        /// </summary>
        private void HandleObsolete()
        {
            // Offsets go only to the three keys in m_possibleEntries, while paddings below go to
            // every entry in Values.
            if (m_StripeCameraSettings.StripeOffsets != null)
            {
                AssignStripeOffsets(m_StripeCameraSettings.StripeOffsets);

                // "delete" obsolete global settings value  
                m_StripeCameraSettings.StripeOffsets = null;

                // Copies the stored entry for the selected key into SelectedSettingsSet so the
                // working set reflects the migrated offsets.
                AuxiliaryFunctions.Reflection.AssignFromOther(this[SelectedSettingsKey],SelectedSettingsSet);
            }

            // Only LeftPaddings decides whether this block runs; the other two global values are
            // copied along with it into every entry and cleared even when they were null.
            if (m_StripeCameraSettings.LeftPaddings != null)
            {
                foreach (var inspectionSetting in Values)
                {
                    inspectionSetting.LeftPaddings = m_StripeCameraSettings.LeftPaddings;
                    // A missing global flag is stored as false in each entry.
                    inspectionSetting.MinimizeStripeWidth = m_StripeCameraSettings.MinimizeStripeWidth ?? false;
                    inspectionSetting.StripeWidthNumberOfUsedPixels = m_StripeCameraSettings.StripeWidthNumberOfUsedPixels;

                }

                // "delete" obsolete global settings value  
                m_StripeCameraSettings.LeftPaddings = null;
                m_StripeCameraSettings.StripeWidthNumberOfUsedPixels = null;
                m_StripeCameraSettings.MinimizeStripeWidth = null;

                // Same refresh as after the offset migration, so SelectedSettingsSet shows the
                // migrated paddings.
                AuxiliaryFunctions.Reflection.AssignFromOther(this[SelectedSettingsKey],SelectedSettingsSet);
            }
        }

        /// <summary>
        /// Mode keys written by AssignStripeOffsets; keys outside this list keep their offsets, and
        /// listed keys that are missing get created.
        /// </summary>
        private readonly List<string> m_possibleEntries = new List<string>() {
            "NORMAL", 
            "REFLECTIVE",
            "REFLECTIVE_BRIGHTFIELD"};

        /// <summary>
        /// Writes one global offset array into all three modes. Example: [5, -3, 0, 0] gives
        /// lastIndex 1, so each mode gets camera 0 = 5 and camera 1 = -3, and the trailing zeros
        /// are not written.
        /// </summary>
        public void AssignStripeOffsets(int[] stripeOffsets)
        {

            // A null array makes Array.FindLastIndex throw ArgumentNullException.
            var lastIndex = Array.FindLastIndex(stripeOffsets, x => x != 0);

            if (lastIndex == -1)
            {
                // No non-zero value, including an empty array: each mode still gets camera 0 set
                // to 0, which creates any missing mode entry.
                m_possibleEntries.ForEach(e => SetStripeOffsetByKey(e, 0, 0));
            }
            else
            {
                m_possibleEntries.ForEach(e =>
                {
                    for (int i = 0; i <= lastIndex; i++)
                    {
                        SetStripeOffsetByKey(e, i, stripeOffsets[i]);
                    }
                });
            }
        }

        /// <summary>
        /// When the key is missing, the mode is added with default values before this offset is
        /// set.
        /// </summary>
        private void SetStripeOffsetByKey(string key, int cameraIndex, int stripeOffset)
        {
            if (ContainsKey(key))
            {
                this[key].SetStripeOffset(cameraIndex, stripeOffset);
            }
            else
            {
                // A new entry starts from the nqScanModeInspectionSetting constructor defaults;
                // only this one offset is set on it.
                Add(key, new nqScanModeInspectionSetting());
                this[key].SetStripeOffset(cameraIndex, stripeOffset);
            }
        }

        /// <summary>
        /// Reads from the selected mode only; the other modes keep their own gains.
        /// </summary>
        public double GetDigitalGain(int cameraIndex)
        {
            return SelectedSettingsSet.GetDigitalGain(cameraIndex);
        }

        /// <summary>
        /// Gets stripe offset value of article inspection settings for camera with zero-based index.
        /// </summary>
        /// <param name="cameraIndex">zero-based index of camera, for which stripe offset should be returned.</param>
        public int GetStripeOffset(int cameraIndex)
        {
            return SelectedSettingsSet.GetStripeOffset(cameraIndex);
        }

        public const double DigitalGainDefault = 0.0;
        public const int StripeOffsetDefault = 0;

        /// <summary>
        /// Initializes this instance of settings.
        /// </summary>
        public void Initialize()
        {
            // Already initialized: return without subscribing the handlers a second time.
            if (Initialized) return;

            // The as-casts leave a field null when the registry entry is missing or of another
            // type; then nothing is subscribed, Initialized stays false, and a later call tries
            // again.
            m_HardwareSettings = Settings[SettingsType.Hardware] as HardwareSettings;
            m_StripeCameraSettings = Settings[SettingsType.StripeCamera] as StripeCameraSettings;

            if (Initialized)
            {
                // Both handlers re-raise change events for the derived values on this object; the
                // entry handler is attached to the entry selected at this moment.
                m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
                SelectedSettingsSet.PropertyChanged += OnCalculationInputChanged;
                SelectedSettingsSet.Initialize();
            }

        }

        public void SetDigitalGain(int cameraIndex, double gain)
        {
            SelectedSettingsSet.SetDigitalGain(cameraIndex, gain);
        }

        /// <summary>
        /// Sets stripe offset value of article inspection settings for camera with zero-based index.
        /// </summary>
        /// <param name="cameraIndex">zero-based index of camera, for which stripe offset should be set.</param>
        /// <param name="stripeOffset">The stripe offset.</param>
        public void SetStripeOffset(int cameraIndex, int stripeOffset)
        {
            SelectedSettingsSet.SetStripeOffset(cameraIndex, stripeOffset);
        }

        #region calculations
        /// <summary>
        /// Turns the even line count back into millimetres, e.g. 100 lines × 0.1 mm = 10 mm, so
        /// CameraPhysicalStripeHeight_mm is the height the camera really covers.
        /// </summary>
        private static double CalcCameraPhysicalStripeHeight_mm(int cameraStripeHeight_lines,
            double stripeCameraResolutionMM)
        {
            return cameraStripeHeight_lines * stripeCameraResolutionMM;
        }

        /// <summary>
        /// Gives the line count for a requested height, always even; at 0.1 mm resolution it is
        /// never below 4.
        /// </summary>
        private static int CalcCameraStripeHeight_lines(double physicalStripeHeight_mm, double stripeCameraResolutionMM)
        {
            // Raises a too small height to just under four lines: at 0.1 mm, a height of 0.1 mm
            // becomes 0.3996 mm, which rounds to 4 lines.
            physicalStripeHeight_mm =
                Math.Max(physicalStripeHeight_mm,
                    (stripeCameraResolutionMM -
                     0.0001) * 4);
            // Rounds to whole lines, then clears the lowest bit so odd counts drop to the next
            // lower even one: 1.1 mm at 0.1 mm gives 11 lines, stored as 10.
            return (int) Math.Round(physicalStripeHeight_mm / stripeCameraResolutionMM) >> 1 <<
                   1;
        }


        /// <summary>
        /// E.g. 0.05 mm per encoder step times multiplier 2 gives 0.1 mm per stripe camera pulse;
        /// EncoderHighResolution_mm is a quarter of this.
        /// </summary>
        private static double CalcStripeCamera_EncoderResolution_mm(double encoderResolution_mm,
            double encoderResolution_multiplier)
        {
            return encoderResolution_mm * encoderResolution_multiplier;
        }

        /// <summary>
        /// Rounds to whole pulses: 10 mm at 0.1 mm per pulse gives 100.
        /// </summary>
        private static int CalcStripeCamera_EncoderStripeHeight_pulses(double cameraPhysicalStripeHeight_mm,
            double stripeCamera_EncoderResolution_mm)
        {
            return  (int) Math.Round(cameraPhysicalStripeHeight_mm / stripeCamera_EncoderResolution_mm);
        }
            
            
        /// <summary>
        /// The offset is a signed int, so a negative one shortens the stripe; 100 pulses with
        /// offset 4 give 104.
        /// </summary>
        private static int CalcStripeCamera_EncoderStripeHeightWithOffset_pulses(int pulses, int offsetPulses)
        {
            return  pulses +offsetPulses;
        }



        /// <summary>
        /// Runs the same chain as the properties (height → even lines → mm → pulses → plus offset)
        /// on explicit inputs, so LimitPhysicalStripeHeight can test candidate heights without
        /// changing any setting. With 0.1 mm camera resolution, encoder 0.05 mm × 2, offset 4 and a
        /// 10 mm height it returns 104.
        /// </summary>
        private static int CalculatePulses(double HardwareSettings_StripeCameraResolutionMM,
                                           double HardwareSettings_StripeCamera_EncoderResolution_multiplier,
                                           double HardwareSettings_EncoderResolution_mm,
                                           int ScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses,
                                           double ScanModeInspectionSetting_PhysicalStripeHeight_mm)
        {
            var StripeCamera_EncoderResolution_mm = CalcStripeCamera_EncoderResolution_mm(HardwareSettings_EncoderResolution_mm,
                                                        HardwareSettings_StripeCamera_EncoderResolution_multiplier);

            var cam_physicalHeight = CalcCameraPhysicalStripeHeight_mm(
                                                        CalcCameraStripeHeight_lines(ScanModeInspectionSetting_PhysicalStripeHeight_mm,
                                                                                     HardwareSettings_StripeCameraResolutionMM),
            HardwareSettings_StripeCameraResolutionMM);

            var stripeCameraHeightPulses = CalcStripeCamera_EncoderStripeHeight_pulses(
                cam_physicalHeight,
                StripeCamera_EncoderResolution_mm);

            var heightPulses = CalcStripeCamera_EncoderStripeHeightWithOffset_pulses(
                stripeCameraHeightPulses,
                ScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses);
            return heightPulses;
        }

        /// <summary>
        /// Translates hardware property names into change events for the derived properties that
        /// read them; names not listed are ignored.
        /// </summary>
        private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "StripeCameraResolutionMM":
                {
                    NotifyPropertyChange(nameof(CameraStripeHeight_lines));
                    NotifyPropertyChange(nameof(StripeCameraResolution_mm));
                    NotifyPropertyChange(nameof(CameraPhysicalStripeHeight_mm));
                    NotifyPropertyChange(nameof(CameraCorrectedStripeHeight_mm));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeight_pulses));
                    NotifyPropertyChange(nameof(CorrectedStripeCameraResolutionMM));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_pulses));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe));
                    break;
                }
                // Encoder changes alter the pulse-based values; CameraStripeHeight_lines depends
                // only on the camera resolution and is not raised here.
                case "EncoderResolution_mm":
                case "StripeCamera_EncoderResolution_multiplier":
                {
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeight_pulses));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_pulses));
                    NotifyPropertyChange(nameof(StripeCamera_StaticStripeCorrectionFactor));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe));
                    NotifyPropertyChange(nameof(CorrectedStripeCameraResolutionMM));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderResolution_mm));
                    NotifyPropertyChange(nameof(CameraPhysicalStripeHeight_mm));

                    break;
                }
                // A null or empty name means all properties changed, which is passed on as
                // string.Empty.
                case null:
                case "":
                {
                    NotifyPropertyChange(string.Empty);
                    break;
                }
            }
        }

        /// <summary>
        /// Same mapping for inputs in the selected entry; names not listed raise nothing here.
        /// </summary>
        private void OnCalculationInputChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "PhysicalStripeHeight_mm":
                {
                    NotifyPropertyChange(nameof(CameraStripeHeight_lines));
                    NotifyPropertyChange(nameof(CameraPhysicalStripeHeight_mm));
                    NotifyPropertyChange(nameof(CameraCorrectedStripeHeight_mm));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_pulses));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe));
                    NotifyPropertyChange(nameof(StripeCameraResolution_mm));
                    NotifyPropertyChange(nameof(StripeCamera_StaticStripeCorrectionFactor));
                    break;
                }
                // The factor only scales, so line and pulse counts stay the same.
                case "HeightCompensationFactor":
                {
                    NotifyPropertyChange(nameof(CameraCorrectedStripeHeight_mm));
                    NotifyPropertyChange(nameof(StripeCamera_StaticStripeCorrectionFactor));
                    NotifyPropertyChange(nameof(CorrectedStripeCameraResolutionMM));
                    break;
                }
                case "StripeCamera_EncoderStripeOffset_pulses":
                {
                    NotifyPropertyChange(nameof(StripeCamera_StaticStripeCorrectionFactor));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_pulses));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe));
                    NotifyPropertyChange(nameof(CorrectedStripeCameraResolutionMM));
                    break;
                }
            }
        }
        #endregion

        /// <summary>
        /// Set only by Initialize; null until it finds both settings in the registry.
        /// </summary>
        private HardwareSettings m_HardwareSettings;
        private StripeCameraSettings m_StripeCameraSettings;

        /// <summary>
        /// Returns the selected entry's StripeOffsetsToProcess, which can be null; Clone checks for
        /// that.
        /// </summary>
        public int[] StripeOffsetArray()
        {
            return SelectedSettingsSet.StripeOffsetsToProcess;
        }

        /// <summary>
        /// Returns a CloneableScanMode holding the current selected values rather than another
        /// keyed collection of modes.
        /// </summary>
        public object Clone()
        {
            return new CloneableScanMode(this);
        }

        /// <summary>
        /// Plain value holder for IScanModeInspectionSetting: derived values are stored as they
        /// were at clone time instead of being recalculated, and the limit and padding operations
        /// throw NotSupportedException.
        /// </summary>
        private class CloneableScanMode : BaseSettingsClone, IScanModeInspectionSetting
        {
            private int[] m_TraversingCameraSyncLedOffsetY;
            private int[] m_TraversingCameraSyncLedOffsetX;
            private int[] m_StripeOffsetArray;
            private int[] m_LeftPaddings;
            private int[] m_StripeWidthNumberOfUsedPixels;

            public CloneableScanMode(ScanModeInspectionSettings setting)
            {
                // AssignFromOther fills the clone from the source; the two LED offset properties
                // have no setter here, so their backing fields are filled below with copies of the
                // source arrays.
                AuxiliaryFunctions.Reflection.AssignFromOther(setting,this);
                m_TraversingCameraSyncLedOffsetX = (int[]) setting.TraversingCameraSyncLedOffsetX.Clone();
                m_TraversingCameraSyncLedOffsetY = (int[]) setting.TraversingCameraSyncLedOffsetY.Clone();

                // StripeOffsetArray is a method, not a property, so it is copied separately; a
                // null array stays null.
                var stripeOffsetArray = setting.StripeOffsetArray();
                if (stripeOffsetArray !=  null)
                    m_StripeOffsetArray = (int[]) stripeOffsetArray.Clone();
            }

            public string SelectedSettingsKey { get; set; }
            public bool BackingBarIsAngled { get; set; }

            public int GlobalStripeOffset { get; set; }
            public double HeightCompensationFactor { get; set; }
            
            public double PhysicalStripeHeight_mm { get; set; }
            public int PlacementOffset_mm { get; set; }
            
            public int StripeCamera_EncoderStripeOffset_pulses { get; set; }
            public string StripeCameraDigitalGains { get; set; }
            
            public int StripeCamera_EncoderStripeHeight_pulses { get;set; }
            public int StripeCamera_EncoderStripeHeightWithOffset_pulses { get; set; }
            public double StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe { get; set; }

            public double StripeCamera_EncoderResolution_mm { get; set; }
            public double EncoderHighResolution_mm { get; set; }
            public double StripeCamera_StaticStripeCorrectionFactor { get; set; }
            

            public double StripeCameraResolution_mm { get; set; }

            public double CameraCorrectedStripeHeight_mm { get; set; }
            public int CameraStripeHeight_lines { get; set; }
            public double CameraPhysicalStripeHeight_mm { get; set; }
            
            public int[] TraversingCameraSyncLedOffsetX => m_TraversingCameraSyncLedOffsetX;
            public int[] TraversingCameraSyncLedOffsetY => m_TraversingCameraSyncLedOffsetY;

            public double CorrectedStripeCameraResolutionMM { get; set; }
            public int StripeWidthTotalNumberOfUsedPixels { get; set; }
            public int AlignedStripeWidthTotalNumberOfUsedPixels { get; set; }
            public int StripeWidthTotalNumberOfUnusedPixels { get; set; }
            public bool MinimizeStripeWidth { get; set; }
            /// <summary>
            /// The setter stores a copy, so edits to the array it was given do not reach the
            /// snapshot.
            /// </summary>
            public int[] StripeWidthNumberOfUsedPixels
            {
                get { return m_StripeWidthNumberOfUsedPixels; }
                set { m_StripeWidthNumberOfUsedPixels = (int[]) value.Clone(); }
            }
            public int[] LeftPaddings
            {
                get => m_LeftPaddings;
                set => m_LeftPaddings = (int[])value.Clone();
            }

            /// <summary>
            /// Not available on a snapshot; limits are checked on ScanModeInspectionSettings.
            /// </summary>
            public int LimitEncoderOffsetPulses(int newScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses)
            {
                throw new NotSupportedException();
            }

            public double LimitPhysicalStripeHeight(double newScanModeInspectionSetting_PhysicalStripeHeight_mm)
            {
                throw new NotSupportedException();
            }
            
            public int[] StripeOffsetArray()
            {
                return m_StripeOffsetArray;
            }

            public void SetPadding(int cameraIndex, int padding, int usedWidth)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Sets one camera's padding and used width in the selected mode only.
        /// </summary>
        public void SetPadding(int cameraIndex, int padding, int usedWidth)
        {
            SelectedSettingsSet.SetPadding(cameraIndex, padding, usedWidth);
        }

        /// <summary>
        /// Clamps a proposed offset so the stripe length in pulses stays between 1 and
        /// MaxEncoderPulses - 1, by shifting the current total by the offset change. Example:
        /// offset 4, total 104, max 1000 and a proposed -200 give delta -204 and a total of -100,
        /// so delta becomes 1 - 104 = -103 and -99 is returned, for a total of 1.
        /// </summary>
        public int LimitEncoderOffsetPulses(int newScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses)
        {
           var delta = newScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses - StripeCamera_EncoderStripeOffset_pulses;
           var height = StripeCamera_EncoderStripeHeightWithOffset_pulses;
            
            if (height + delta  < 1)
            {
                delta = 1 - height;
                return StripeCamera_EncoderStripeOffset_pulses +delta;
                
            }
            // Upper bound: with total 104 and max 1000, a proposed 950 (total 1050) is cut to 4 +
            // 895 = 899, for a total of 999.
            if ( height + delta> m_HardwareSettings.MaxEncoderPulses-1)
            {
                delta = m_HardwareSettings.MaxEncoderPulses-1 -height;
                return StripeCamera_EncoderStripeOffset_pulses + delta;
            }

            return newScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses;
        }

        /// <summary>
        /// Returns the proposed height unchanged when its pulse count already lies in 1 to
        /// MaxEncoderPulses - 1; otherwise it searches between the proposed and the current height
        /// for a height whose pulses come as close to the broken bound as the search finds.
        /// </summary>
        public double LimitPhysicalStripeHeight(double newScanModeInspectionSetting_PhysicalStripeHeight_mm)
        {
            // Bisects between the two heights on a 0.001 mm grid and keeps the best height met so
            // far. For findMin that is the one with the fewest pulses still at least the target,
            // and otherwise the one with the most pulses still at most the target. It starts from
            // the current height and its pulses.
            double BinarySearchIterative(double newValue, double oldValue, int pulses, bool findMin)
                {
                    double min = Math.Min(newValue, oldValue), max = Math.Max(newValue, oldValue);
                    double result = oldValue;
                    double calculatedPulsesResult = CalcPulses(oldValue);

                    while (min <= max)
                    {
                        // Midpoints are rounded to 3 decimals to match the 0.001 mm steps used to
                        // narrow the range, which also bounds the loop.
                        double m = Round3((min + max)/2);
                        var calculatedPulses = (CalcPulses(m));
                        if (findMin)
                        {
                            if (calculatedPulses < calculatedPulsesResult && calculatedPulses >= pulses)
                            {
                                calculatedPulsesResult = calculatedPulses;
                                result = m;
                            }
                        }
                        else
                        {
                            if (calculatedPulses > calculatedPulsesResult && calculatedPulses <= pulses)
                            {
                                calculatedPulsesResult = calculatedPulses;
                                result = m;
                            }
                        }
                        

                        // Pulse counts do not decrease as height grows, so a count above the
                        // target moves the upper end down and one below moves the lower end up.
                        if (pulses == calculatedPulses) return m;
                        if (pulses < calculatedPulses) {
                            max = m - 0.001;
                        }
                        else
                        {
                            min = m + 0.001;
                        }
                    }

                    // No candidate beat the starting point: the current height is returned.
                    return result;
                }
                // Evaluates a candidate with the current hardware values and the current encoder
                // offset.
                int CalcPulses( double h) =>
                        CalculatePulses(m_HardwareSettings.StripeCameraResolutionMM,
                    m_HardwareSettings.StripeCamera_EncoderResolution_multiplier,
                    m_HardwareSettings.EncoderResolution_mm,
                    StripeCamera_EncoderStripeOffset_pulses, h);
                double Round3(double x) => Math.Round(x, 3);
                
            
            // When the current stripe is itself outside 0 to MaxEncoderPulses - 1, the search has
            // no valid starting height, so the proposed value passes through unchanged.
            var pulses = StripeCamera_EncoderStripeHeightWithOffset_pulses;
            if (pulses<0 || pulses >= m_HardwareSettings.MaxEncoderPulses  ) 
                return newScanModeInspectionSetting_PhysicalStripeHeight_mm;

            var oldValue = PhysicalStripeHeight_mm;
            double newValue = newScanModeInspectionSetting_PhysicalStripeHeight_mm;
            
            int calculatedPulses = CalcPulses(newValue);
            if (calculatedPulses < 1)
            {
                // Too short: search for the smallest pulse count still at least 1.
                return BinarySearchIterative(newValue, oldValue, 1, true);
            }

            if (calculatedPulses > m_HardwareSettings.MaxEncoderPulses - 1)
            {
                // Too long: search for the largest pulse count still at most MaxEncoderPulses - 1.
                return BinarySearchIterative(newValue, oldValue, m_HardwareSettings.MaxEncoderPulses - 1, false);
            }
            
            return newScanModeInspectionSetting_PhysicalStripeHeight_mm;
        }
    }
}
