/*
 * Holds the scan-mode inspection settings. From a physical stripe height and the hardware settings
 * it derives the stripe camera geometry: sensor lines, camera height, encoder pulses and
 * correction factors. It also tracks per-camera used widths and paddings, whose total is aligned
 * to 128 pixels, and per-camera digital gains kept as one semicolon-separated string. Initialize
 * must run before any member that reads m_HardwareSettings. Initialize also subscribes to hardware
 * changes, so derived properties are re-announced through PropertyChanged. The file also has a
 * sharpen setting whose Amount and Width are limited to non-negative values.
 */
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using Brilato.Core.SystemSettings;
using TubeContracts.Configuration;
#pragma warning disable CS0618 // Type or member is obsolete

using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Globalization;
using System.Collections.Generic;

namespace Brilato.Core
{
	public class nqScanModeInspectionSetting : nqBaseInspectionSetting, INotifyPropertyChanged, IInitializableSettings, ISettings, IScanModeInspectionSetting 
    {

        private const double DigitalGainDefault = 0.0;
        private const char ListSeparator = ';';

		/// <summary>
		/// Reports this object as the handler for the tube scan mode settings type.
		/// </summary>
		public System.Collections.Generic.IEnumerable<SettingsType> Types => new[] { SettingsType.TubeScanMode };

		/// <summary>
		/// One quarter of the stripe camera encoder resolution; for example, 0.2 mm gives 0.05 mm.
		/// </summary>
		public double EncoderHighResolution_mm => StripeCamera_EncoderResolution_mm / 4.0;

		/// <summary>
		/// Offset pulses as a fraction of the stripe height in pulses, subtracted from one and
		/// divided by the height compensation. For example, an offset of 2 on 100 pulses with
		/// factor 1.0 gives 0.98.
		/// </summary>
		public double StripeCamera_StaticStripeCorrectionFactor => (1.0 - (double)StripeCamera_EncoderStripeOffset_pulses / (double)StripeCamera_EncoderStripeHeight_pulses) / HeightCompensationFactor;

		/// <summary>
		/// Converts the offset-adjusted pulse count back to millimetres using the multiplied
		/// encoder resolution.
		/// </summary>
		public double StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe => (StripeCamera_EncoderStripeHeightWithOffset_pulses) * StripeCamera_EncoderResolution_mm;

		public double StripeCameraResolution_mm => CameraPhysicalStripeHeight_mm / CameraStripeHeight_lines;

		/// <summary>
		/// Reads m_HardwareSettings directly, so reading it before Initialize has found hardware
		/// settings throws a NullReferenceException.
		/// </summary>
		public double StripeCamera_EncoderResolution_mm => CalcStripeCamera_EncoderResolution_mm(m_HardwareSettings.EncoderResolution_mm, m_HardwareSettings.StripeCamera_EncoderResolution_multiplier);

        //mm
        public double CameraCorrectedStripeHeight_mm => CameraPhysicalStripeHeight_mm * HeightCompensationFactor;

        //lines //must be an even integer - SENSOR HEIGHT
        public int CameraStripeHeight_lines => CalcCameraStripeHeight_lines(PhysicalStripeHeight_mm, m_HardwareSettings.StripeCameraResolutionMM);

        //mm
        public double CameraPhysicalStripeHeight_mm => CalcCameraPhysicalStripeHeight_mm(CameraStripeHeight_lines, m_HardwareSettings.StripeCameraResolutionMM);
        
        //encoder pulses
        public int StripeCamera_EncoderStripeHeight_pulses => CalcStripeCamera_EncoderStripeHeight_pulses(CameraPhysicalStripeHeight_mm, StripeCamera_EncoderResolution_mm);

        //encoder pulses - height of the camera in encoder pulses plus the offset pulses
        public int StripeCamera_EncoderStripeHeightWithOffset_pulses => CalcStripeCamera_EncoderStripeHeightWithOffset_pulses(StripeCamera_EncoderStripeHeight_pulses , StripeCamera_EncoderStripeOffset_pulses);

        /// <summary>
        /// Runs the same chain as the instance properties, but on explicit inputs, so a candidate
        /// height can be tested without changing state. The chain is: height to even lines, lines
        /// to camera millimetres, millimetres to rounded pulses, plus the offset. Example:
        /// resolution 0.05 mm, encoder 0.1 mm times 1 and height 12 mm give 240 lines, 12 mm and
        /// 120 pulses; an offset of 2 returns 122.
        /// </summary>
        int CalculatePulses(double HardwareSettings_StripeCameraResolutionMM, double HardwareSettings_StripeCamera_EncoderResolution_multiplier, double HardwareSettings_EncoderResolution_mm
                            , int ScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses, double ScanModeInspectionSetting_PhysicalStripeHeight_mm)
        {
            var encoderResolution_mm = CalcStripeCamera_EncoderResolution_mm(HardwareSettings_EncoderResolution_mm, HardwareSettings_StripeCamera_EncoderResolution_multiplier);
            var h = CalcCameraStripeHeight_lines(ScanModeInspectionSetting_PhysicalStripeHeight_mm, HardwareSettings_StripeCameraResolutionMM);
            var cameraPhysicalStripeHeight_mm = CalcCameraPhysicalStripeHeight_mm(h, HardwareSettings_StripeCameraResolutionMM);
            var pulses = CalcStripeCamera_EncoderStripeHeight_pulses(cameraPhysicalStripeHeight_mm, encoderResolution_mm);
            var pulsesWithOffset = CalcStripeCamera_EncoderStripeHeightWithOffset_pulses(pulses, ScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses);
            return pulsesWithOffset;
        }

        /// <summary>
        /// Not serialized; the total is recomputed from StripeWidthNumberOfUsedPixels.
        /// </summary>
        [XmlIgnore]
        public int StripeWidthTotalNumberOfUsedPixels
        {
            get => m_StripeWidthTotalNumberOfUsedPixels;
            set
            {
                if (value != m_StripeWidthTotalNumberOfUsedPixels)
                {
                    // The aligned value is captured before the field changes, so
                    // AlignedStripeWidthTotalNumberOfUsedPixels is announced only when its rounded
                    // result actually moves. It can only move while MinimizeStripeWidth is on.
                    var oldAlignedStripeWidthTotalNumberOfUsedPixels = AlignedStripeWidthTotalNumberOfUsedPixels;
                    m_StripeWidthTotalNumberOfUsedPixels = value;
                    NotifyPropertyChange(nameof(StripeWidthTotalNumberOfUsedPixels));
                    if (MinimizeStripeWidth && oldAlignedStripeWidthTotalNumberOfUsedPixels != AlignedStripeWidthTotalNumberOfUsedPixels)
                    {
                        NotifyPropertyChange(nameof(AlignedStripeWidthTotalNumberOfUsedPixels));
                    }
                }
            }
        }

        /// <summary>
        /// Chooses whether the aligned width follows the used pixels or the full sensor width sum
        /// from the hardware settings.
        /// </summary>
        public bool MinimizeStripeWidth
        {
            get => m_MinimizeStripeWidth;
            set
            {
                if (value != m_MinimizeStripeWidth)
                {
                    // AlignedStripeWidthTotalNumberOfUsedPixels reads m_HardwareSettings when not
                    // minimizing, so both reads are guarded. This lets deserialization set this
                    // flag before Initialize.
                    var oldAlignedStripeWidthTotalNumberOfUsedPixels = m_HardwareSettings != null ? AlignedStripeWidthTotalNumberOfUsedPixels : 0;
                    m_MinimizeStripeWidth = value;
                    NotifyPropertyChange(nameof(MinimizeStripeWidth));
                    if (m_HardwareSettings != null && oldAlignedStripeWidthTotalNumberOfUsedPixels != AlignedStripeWidthTotalNumberOfUsedPixels)
                    {
                        // The unused count follows the newly chosen aligned width. For example,
                        // 1000 used pixels aligned to 1024 leave 24 unused.
                        StripeWidthTotalNumberOfUnusedPixels = AlignedStripeWidthTotalNumberOfUsedPixels - StripeWidthTotalNumberOfUsedPixels;
                        NotifyPropertyChange(nameof(AlignedStripeWidthTotalNumberOfUsedPixels));
                    }
                }
            }
        }

        [XmlIgnore]
        public int AlignedStripeWidthTotalNumberOfUsedPixels
        {
            // When minimizing, rounds the summed used pixels up to a multiple of 128; otherwise it
            // does the same to the hardware sensor width sum.
            get
            {
                if (MinimizeStripeWidth)
                {
                    return AlignUp(m_StripeWidthTotalNumberOfUsedPixels);
                }
                else
                {
					return AlignUp(m_HardwareSettings.StripeCameraSensorWidthSumPX);
                }
            }
        }

        [XmlIgnore]
        public int StripeWidthTotalNumberOfUnusedPixels
        {
            get => m_StripeWidthTotalNumberOfUnusedPixels;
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
        /// The setter ignores null and skips assignment when length and contents match. It stores a
        /// clone, so later changes to the caller's array do not leak in. It then recomputes the
        /// totals before announcing the change.
        /// </summary>
        public int[] StripeWidthNumberOfUsedPixels
        {
            get => m_stripeWidthNumberOfUsedPixels;
            set
            {
                if (value != null && ((m_stripeWidthNumberOfUsedPixels == null || value.Length != m_stripeWidthNumberOfUsedPixels.Length) || AnyValuesDiffer(value, m_stripeWidthNumberOfUsedPixels)))
                {
                    m_stripeWidthNumberOfUsedPixels = (int[])value.Clone();
                    UpdateStripeWidthTotalNumberOfUsedPixels();
                    NotifyPropertyChange(nameof(StripeWidthNumberOfUsedPixels));
                }
            }
        }
        
        public int[] LeftPaddings
        {
            get => m_leftPaddings;
            set
            {
                // Same rules as StripeWidthNumberOfUsedPixels: null is ignored, and only a
                // different length or content is stored, as a clone.
                if (value!=null && ((m_leftPaddings == null || value.Length != m_leftPaddings.Length) || AnyValuesDiffer(value, m_leftPaddings)))
                {
                    m_leftPaddings = (int[])value.Clone();
                    NotifyPropertyChange(nameof(LeftPaddings));
                }
            }
        }

        /// <summary>
        /// Writes into the existing arrays through their getters, which bypasses the setters'
        /// comparison and cloning, so totals and notifications are issued here explicitly. It
        /// throws if either array is null or cameraIndex is out of range.
        /// </summary>
        public void SetPadding(int cameraIndex, int padding, int usedWidth)
        {
            LeftPaddings[cameraIndex] = padding;
            StripeWidthNumberOfUsedPixels[cameraIndex] = usedWidth;
            UpdateStripeWidthTotalNumberOfUsedPixels();
            NotifyPropertyChange(nameof(LeftPaddings));
            NotifyPropertyChange(nameof(StripeWidthNumberOfUsedPixels));
        }

        /// <summary>
        /// Before Initialize nothing happens, because both the expected camera count and the
        /// aligned width need hardware settings.
        /// </summary>
        void UpdateStripeWidthTotalNumberOfUsedPixels()
        {
			if (m_HardwareSettings != null)
			{
				// Sums only the first NumberOfStripeCamerasExpected entries; Take yields fewer
				// when the array is shorter. The unused count is then derived from the new total,
				// so the order of these two lines matters.
				StripeWidthTotalNumberOfUsedPixels = StripeWidthNumberOfUsedPixels.Take(m_HardwareSettings.NumberOfStripeCamerasExpected).Sum();
				StripeWidthTotalNumberOfUnusedPixels = AlignedStripeWidthTotalNumberOfUsedPixels - StripeWidthTotalNumberOfUsedPixels;
			}
        }

        //the function returns a value that is allowed for the setter
        public int LimitEncoderOffsetPulses(int newScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses)
        {
            // Works on the change in offset rather than the absolute value, so the current total
            // pulse count can be moved by exactly that delta.
            int offsetdelta = newScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses - this.StripeCamera_EncoderStripeOffset_pulses;
            var pulses = StripeCamera_EncoderStripeHeightWithOffset_pulses;  //this is the pulses with the current offset
            // The total pulses are kept between 1 and 254. Example: at 250 total pulses and offset
            // 0, a request of 10 gives 260, so the delta is cut to 4 and 4 is returned. A request
            // of -260 gives -10, so the delta becomes -249.
            if(pulses + offsetdelta < 1)
            {
                offsetdelta = 1 - pulses; //1 pulse height will be minimum
                return StripeCamera_EncoderStripeOffset_pulses + offsetdelta;
            }
            //don't reach the limit to keep the direction - also when the value clamps to 0 - it's needed when reducing the with pulses will get again a jump in the other directions
            if (pulses + offsetdelta > 254)
            {
                offsetdelta = 254 - pulses;
                return StripeCamera_EncoderStripeOffset_pulses + offsetdelta;
            }
            return newScanModeInspectionSetting_StripeCamera_EncoderStripeOffset_pulses;
        }
        
        public double LimitPhysicalStripeHeight(double newScanModeInspectionSetting_PhysicalStripeHeight_mm)
        {
            // When the current pulse count is already outside 0..254, the requested height is
            // returned without limiting.
            int value = StripeCamera_EncoderStripeHeightWithOffset_pulses;
            if (value<0 || value>=(int)byte.MaxValue)
                return newScanModeInspectionSetting_PhysicalStripeHeight_mm;
            double oldPsh = PhysicalStripeHeight_mm;

            double newPsh = newScanModeInspectionSetting_PhysicalStripeHeight_mm;
            // Evaluates the candidate height with the current offset through the same chain as the
            // properties.
            double h = CalculatePulses(newPsh);

            if (h < 1)
                return FindBoundry(newPsh, oldPsh, 1, true);
            if (h > 254)
                return FindBoundry(newPsh, oldPsh, 254, false);

            return newScanModeInspectionSetting_PhysicalStripeHeight_mm;
        }

        /// <summary>
        /// Rounds a positive width up to the next multiple of 128 with a bit mask. For example,
        /// 1000 has remainder 104, so 24 is added to give 1024, while 1024 and 0 are returned
        /// unchanged.
        /// </summary>
        internal static int AlignUp(int desiredWidth)
        {
            const int numBytes = 128;
            const int lowMask = numBytes - 1;
			var mod = desiredWidth & lowMask;
			if (mod == 0)
            {
				return desiredWidth;
            }
            var delta = numBytes - mod;
            return desiredWidth + delta;
        }

        public void Assign(object other)
        {
			// Copies members only when the source is of this same type; any other object is
			// ignored.
			if (other is nqScanModeInspectionSetting src) 
            {
				AuxiliaryFunctions.Reflection.AssignFromOther(other, this);
			}
        }

        public double PhysicalStripeHeight_mm
        {
            get
            {
                return physicalStripeHeight_mm;
            }
            set
            {
                // The comparison uses the raw value, and the clamp is applied afterwards.
                if (value != physicalStripeHeight_mm)
                {
                    // The floor is four sensor lines, less a small tolerance, once hardware
                    // settings exist; before Initialize it is 0.01 mm. With 0.05 mm resolution the
                    // floor is 0.1996 mm.
                    double minimum = 0.01;
                    if (m_HardwareSettings != null)
                    {
                        minimum = (m_HardwareSettings.StripeCameraResolutionMM - 0.0001) * 4;
                    }
                    physicalStripeHeight_mm = Math.Max(minimum, value);
                    NotifyPropertyChange(nameof(PhysicalStripeHeight_mm));
                    // Line count, camera height and resolution all derive from this height, so
                    // their bindings are refreshed too.
                    NotifyPropertyChange(nameof(CameraStripeHeight_lines));
                    NotifyPropertyChange(nameof(CameraPhysicalStripeHeight_mm));
                    NotifyPropertyChange(nameof(StripeCameraResolution_mm));
                }
            }
        }

        public double HeightCompensationFactor
        {
            get
            {
                return heightCompensationFactor;
            }
            set
            {
                if (value != heightCompensationFactor)
                {
					// In simulation the factor is held between 0.1 and 10, with zero or negative
					// values mapped to 0.1. Otherwise it is clamped to 0.9..1.1; for example, 1.3
					// becomes 1.1.
					if (CommandLineParser.UseSimArg.UseSimulation)
					{
						if (value <= 0)
						{
							value = 0.1;
						}
						if (value > 10.0)
						{
							value = 10.0;
						}
						heightCompensationFactor = value;
					}
					else
					{
                        heightCompensationFactor = Math.Min(Math.Max(0.9, value), 1.1);
					}
					NotifyPropertyChange(nameof(HeightCompensationFactor));
                    // Both the correction factor and the corrected height use this factor, so they
                    // are re-announced.
                    NotifyPropertyChange(nameof(StripeCamera_StaticStripeCorrectionFactor));
                    NotifyPropertyChange(nameof(CameraCorrectedStripeHeight_mm));
                }
            }
        }

		public int GlobalStripeOffset
		{
			get
			{
				return globalStripeOffset;
			}
			set
			{
				if (value != globalStripeOffset)
				{
					globalStripeOffset = value;
					NotifyPropertyChange(nameof(GlobalStripeOffset));
				}
			}
		}

        public bool BackingBarIsAngled
        {
            get
            {
                return backingBarIsAngled;
            }
            set
            {
                if (value != backingBarIsAngled)
                {
                    backingBarIsAngled = value;
                    NotifyPropertyChange(nameof(BackingBarIsAngled));
                }
            }
        }

		public int PlacementOffset_mm
		{
			get
			{
				return placementOffset_mm;
			}
			set
			{
				if (value != placementOffset_mm)
				{
					placementOffset_mm = value;
					NotifyPropertyChange(nameof(PlacementOffset_mm));
				}
			}
		}

        /// <summary>
        /// Stripe camera digital gains, separated by ;
        /// </summary>
        public string StripeCameraDigitalGains
        {
            get
            {
                return m_stripeDigitalGains;
            }
            set
            {
                // This is a reference and value comparison of strings, so setting the same text
                // raises no notification.
                if(value != m_stripeDigitalGains)
                {
                    m_stripeDigitalGains = value;
                    NotifyPropertyChange(nameof(StripeCameraDigitalGains));
                }
            }
        }

		/// <summary>
		/// Traversing camera synchronization Led offset X
		/// </summary>
		public int[] TraversingCameraSyncLedOffsetX
		{
			get
			{
				return m_TraversingCameraSyncLedOffsetX;
			}
			set
			{
				// Arrays are compared by reference, so changing elements of the current array
				// raises no notification, while assigning a new array always does.
				if (value != m_TraversingCameraSyncLedOffsetX)
				{
					m_TraversingCameraSyncLedOffsetX = value;
					NotifyPropertyChange(nameof(TraversingCameraSyncLedOffsetX));
				}
			}
		}

		/// <summary>
		/// Traversing camera synchronization Led offset Y
		/// </summary>
		public int[] TraversingCameraSyncLedOffsetY
		{
			get
			{
				return m_TraversingCameraSyncLedOffsetY;
			}
			set
			{
				if (value != m_TraversingCameraSyncLedOffsetY)
				{
					m_TraversingCameraSyncLedOffsetY = value;
					NotifyPropertyChange(nameof(TraversingCameraSyncLedOffsetY));
				}
			}
		}

        /// <summary>
        /// Indices beyond the stored list return the default gain 0.0. A negative index throws from
        /// the list indexer.
        /// </summary>
        public double GetDigitalGain(int cameraIndex)
        {
            var gainsList = DigitalGainsAsList;
            return cameraIndex < gainsList.Count ? gainsList[cameraIndex] : DigitalGainDefault;
        }

        /// <summary>
        /// Set digital gain for given dectector
        /// </summary>
        /// <param name="cameraIndex">Zero based camera index</param>
        /// <param name="gain">Gain to set</param>
        public void SetDigitalGain(int cameraIndex, double gain)
        {
            // Parses the whole string, pads it so cameraIndex exists, replaces one entry and
            // writes the string back. For example, "1.5" with index 2 and gain 3 becomes
            // "1.5;0;3".
            var gainsList = DigitalGainsAsList;
            double prevGain = GetDigitalGain(cameraIndex);
            RefillGains(cameraIndex, gainsList);
            gainsList[cameraIndex] = gain;
            DigitalGainsAsList = gainsList;
        }

        /// <summary>
        /// Converts between the semicolon-separated string and a list, always with the invariant
        /// culture, so a decimal comma never clashes with the separator.
        /// </summary>
        List<double> DigitalGainsAsList
        {
            get
            {
                var result = new List<double>();
                string[] gainsStr =StripeCameraDigitalGains.Split(ListSeparator);
                foreach(string gainStr in gainsStr)
                {
                    // An empty or non-numeric segment, such as one produced by an empty string,
                    // makes double.Parse throw a FormatException.
                    result.Add(double.Parse(gainStr, CultureInfo.InvariantCulture));
                }
                return result;
            }
            set
            {
                StringBuilder sb = new StringBuilder();
                foreach (var gain in value)
                {
                    sb.Append(gain.ToString(CultureInfo.InvariantCulture));
                    sb.Append(ListSeparator); 
                }
                // The trailing separator is trimmed, and the write goes through the public setter
                // so that listeners are notified.
                StripeCameraDigitalGains = sb.ToString().TrimEnd(ListSeparator);
            }
        }

        /// <summary>
        /// Refill gains with default value in case target camera index is higher than given list.
        /// </summary>
        /// <param name="cameraIndex">Target camera index</param>
        /// <param name="gains">List of gains</param>
        void RefillGains(int cameraIndex, List<double> gains)
        {
            // Appends default gains up to and including cameraIndex; a list already long enough is
            // left unchanged.
            int currentCount = gains.Count;
            if (currentCount <= cameraIndex)
            {
                for (int i = currentCount; i <= cameraIndex; ++i)
                {
                    gains.Add(DigitalGainDefault);
                }
            }
        }

        //fine tune with whole encoder pulse steps to bring the encoder start stop with the stripe boundaries 
        [XmlIgnore]
        public int StripeCamera_EncoderStripeOffset_pulses
        {
            get => m_StripeCamera_EncoderStripeOffset_pulses;
            set
            {
                if (value != m_StripeCamera_EncoderStripeOffset_pulses)
                {
                    // The value is passed to AuxMath.LimitValue with bounds -18 and 18, but it is
                    // compared against the raw value, not the limited one.
                    m_StripeCamera_EncoderStripeOffset_pulses = AuxMath.LimitValue(value, -18, 18);//these are the absolute limits to bring a few pulses delay
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeOffset_pulses));
                    //properties that depend on StripeCamera_EncoderStripeOffset_pulses
                    NotifyPropertyChange(nameof(StripeCamera_StaticStripeCorrectionFactor));
                    // The offset feeds the total pulse count and its millimetre form, so those
                    // bindings are refreshed.
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_pulses));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe));
                }
            }
        }

		/// <summary>
		/// Serialization carries the offset under this name, because the newer property is marked
		/// XmlIgnore. Both names read and write the same field.
		/// </summary>
		[Obsolete("Use StripeCamera_EncoderStripeOffset_pulses instead. This one is only used for serialiazation to keep compatibility")]
		public int EncoderStripeCorrection 
        {
            get => StripeCamera_EncoderStripeOffset_pulses;
			set => StripeCamera_EncoderStripeOffset_pulses = value;
		}

		public bool Initialized => m_HardwareSettings != null;

        /// <summary>
        /// Starts with an empty handler, so NotifyPropertyChange can invoke the event without a
        /// null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
       
        private double heightCompensationFactor = 1.0;

		/// <summary>
		/// The initial 12 mm is assigned directly, so it does not pass through the setter's
		/// minimum.
		/// </summary>
		private double physicalStripeHeight_mm = 12;

        /// <summary>
        /// The default gain string is one entry, "0" in the invariant culture, so parsing works
        /// before any gain is set.
        /// </summary>
        private string m_stripeDigitalGains = DigitalGainDefault.ToString(CultureInfo.InvariantCulture);

		private bool backingBarIsAngled;

		/// <summary>
		/// Four entries each by default; the setters accept arrays of any length.
		/// </summary>
		private int[] m_TraversingCameraSyncLedOffsetX = new int[4];
		private int[] m_TraversingCameraSyncLedOffsetY = new int[4];

		int m_StripeCamera_EncoderStripeOffset_pulses;
		int placementOffset_mm;
		int globalStripeOffset;

		int[] m_stripeWidthNumberOfUsedPixels;
		int[] m_leftPaddings;
		int m_StripeWidthTotalNumberOfUnusedPixels;
		bool m_MinimizeStripeWidth;
		int m_StripeWidthTotalNumberOfUsedPixels;

        /// <summary>
        /// Null until Initialize succeeds; every derived geometry member depends on it.
        /// </summary>
        HardwareSettings m_HardwareSettings;

		public void Initialize()
		{
			// The early return means the hardware event handler is attached at most once.
			if (Initialized)
				return;

			// If the registered settings are not a HardwareSettings instance, the field stays null
			// and a later Initialize call can retry.
			m_HardwareSettings = ServiceExtensions.Settings[SettingsType.HardwareOptions] as HardwareSettings;
			if (Initialized)
			{
				// Defaults are created only when deserialization supplied no widths: 16 cameras
				// with the used width taken from the sensor width, and a left padding of 60 each.
				if (m_stripeWidthNumberOfUsedPixels == null)
				{
					StripeWidthNumberOfUsedPixels = Enumerable.Repeat(m_HardwareSettings.StripeCameraSensorWidthPX - 120, 16).ToArray();
					LeftPaddings = Enumerable.Repeat(60, 16).ToArray();
				}

				m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
			}
		}

		/// <summary>
		/// Maps each hardware property change to the derived properties of this object that it
		/// affects, so views bound here stay current.
		/// </summary>
		void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// The sensor width sum changes the aligned width when not minimizing, so the
				// totals are recomputed.
				case nameof(m_HardwareSettings.StripeCameraSensorWidthSumPX):
					UpdateStripeWidthTotalNumberOfUsedPixels();
				break;
				case nameof(m_HardwareSettings.StripeCameraResolutionMM):
					{
						NotifyPropertyChange(nameof(CameraStripeHeight_lines));
						NotifyPropertyChange(nameof(StripeCameraResolution_mm));
						NotifyPropertyChange(nameof(CameraPhysicalStripeHeight_mm));
						NotifyPropertyChange(nameof(CameraCorrectedStripeHeight_mm));
						NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeight_pulses));
					}
					break;
				// Either encoder input changes the multiplied resolution, and with it every
				// pulse-based value.
				case nameof(m_HardwareSettings.StripeCamera_EncoderResolution_multiplier):
				case nameof(m_HardwareSettings.EncoderResolution_mm):
                {
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeight_pulses));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_pulses));
                    //properties that depend on StripeCamera_EncoderStripeHeightWithOffset_pulses
                    NotifyPropertyChange(nameof(StripeCamera_StaticStripeCorrectionFactor));
                    NotifyPropertyChange(nameof(StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe));
                }
				break;
				// A null or empty name means all hardware properties may have changed, so the
				// totals are recomputed and an empty name is forwarded as "everything changed".
				case null:
				case "":
					UpdateStripeWidthTotalNumberOfUsedPixels();
					NotifyPropertyChange(string.Empty);
				break;
			}
		}

        static int CalcStripeCamera_EncoderStripeHeight_pulses(double cameraPhysicalStripeHeight_mm, double stripeCamera_EncoderResolution_mm)
        {
            // Rounds to the nearest whole pulse; for example, 12 mm at 0.1 mm is 120 pulses.
            return (int)System.Math.Round(cameraPhysicalStripeHeight_mm /stripeCamera_EncoderResolution_mm);
        }

        static int CalcStripeCamera_EncoderStripeHeightWithOffset_pulses(int pulses, int offsetPulses)
        {
            return pulses + offsetPulses;
        }

        static double CalcCameraPhysicalStripeHeight_mm(int cameraStripeHeight_lines, double stripeCameraResolutionMM)
        {
            return cameraStripeHeight_lines * stripeCameraResolutionMM;
        }

        static int CalcCameraStripeHeight_lines(double physicalStripeHeight_mm, double stripeCameraResolutionMM)
        {
            // Rounds to whole lines, then clears the lowest bit so the count is even. For example,
            // 12 mm / 0.07 mm is 171.43, which rounds to 171 and becomes 170; 12 mm / 0.05 mm
            // stays 240.
            return ((int)System.Math.Round(physicalStripeHeight_mm / stripeCameraResolutionMM) >> 1) << 1;
        }

        static double CalcStripeCamera_EncoderResolution_mm(double encoderResolution_mm, double encoderResolution_multiplier)
        {
            return encoderResolution_mm * encoderResolution_multiplier;
        }

        /// <summary>
        /// Expects currentValues to be at least as long as newValues; the setters check lengths
        /// before calling it.
        /// </summary>
        static bool AnyValuesDiffer(int[] newValues, int[] currentValues)
        {
            for (int i = 0; i < newValues.Length; i++)
            {
                if (newValues[i] != currentValues[i])
                {
                    return true;
                }
            }
            return false;
        }

        //searches a stripe height between the old and new value whose pulse count gets as close as possible to the given pulse limit
        double FindBoundry(double newValue, double oldValue, int pulses, bool findMin)
        {
            // The interval between the requested and old heights is searched in 0.001 mm steps,
            // with the old height as the fallback. This relies on the pulse count not decreasing
            // as the height grows.
            double low = Math.Min(newValue, oldValue);
            double high = Math.Max(newValue, oldValue);
            double bestHeight = oldValue;
            double bestPulses = CalculatePulses(oldValue);
            while (low <= high)
            {
                // Midpoints are rounded to three decimals, so the returned heights have whole
                // micrometre precision.
                double middle = RoundTo3((low + high) / 2.0);
                int middlePulses = CalculatePulses(middle);
                if (findMin)
                {
                    // Only candidates that improve on the best so far and stay on the allowed side
                    // of the limit are kept.
                    if (middlePulses < bestPulses && middlePulses >= pulses)
                    {
                        bestPulses = middlePulses;
                        bestHeight = middle;
                    }
                }
                else
                {
                    if (middlePulses > bestPulses && middlePulses <= pulses)
                    {
                        bestPulses = middlePulses;
                        bestHeight = middle;
                    }
                }
                // An exact hit on the limit ends the search at once.
                if (middlePulses == pulses)
                {
                    return middle;
                }
                // Too many pulses moves the upper bound down; too few moves the lower bound up.
                // The loop ends when the bounds cross.
                if (middlePulses > pulses)
                {
                    high = middle - 0.001;
                }
                else
                {
                    low = middle + 0.001;
                }
            }
            return bestHeight;
        }

        static double RoundTo3(double x) => Math.Round(x, 3);

        /// <summary>
        /// Evaluates a height with the current hardware values and current offset, so it throws if
        /// called before Initialize.
        /// </summary>
        int CalculatePulses(double h) => CalculatePulses(
                                                        m_HardwareSettings.StripeCameraResolutionMM,
                                                        m_HardwareSettings.StripeCamera_EncoderResolution_multiplier,
                                                        m_HardwareSettings.EncoderResolution_mm,
                                                        StripeCamera_EncoderStripeOffset_pulses,
                                                        h);
    }

    /// <summary>
    /// A collection type for sharpen settings; it adds no members of its own.
    /// </summary>
    public class nqSharpenVisualSettings : nqBaseInspectionSettings<nqSharpenVisualSetting>
    {
    }

    public class nqSharpenVisualSetting : nqBaseInspectionSetting
    {
        double mAmount = 0.0;
        /// <summary>
        /// Amount of sharpening, same as CenterBias.
        /// </summary>
        [Description("Amount of sharpening, same as CenterBias.")]
        public double Amount
        {
            get
            {
                return mAmount;
            }
            set
            {
                // Passed to AuxMath.LimitValue with bounds 0 and double.MaxValue. Unlike the scan
                // settings, no change notification is raised.
                mAmount = AuxMath.LimitValue(value, 0.0, double.MaxValue);
            }
        }

        double mWidth = 0.0;
        /// <summary>
        /// Width of sharpening effect.
        /// </summary>
        [Description("Width of sharpening effect.")]
        public double Width
        {
            get
            {
                return mWidth;
            }
            set
            {
                // Uses the same bounds as Amount and also raises no notification.
                mWidth = AuxMath.LimitValue(value, 0.0, double.MaxValue);
            }
        }
    }

}
