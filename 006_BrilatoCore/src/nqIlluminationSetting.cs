/*
 * Stores illumination settings for four lights (front or white, UV and two back lights): an enable
 * flag, a flash delay, a flash duration and a maximum duration for each, plus an exposure time
 * offset. The microsecond properties are the serializable face, while the TimeSpan properties are
 * XmlIgnore'd and derived through the shared IlluminationTimingsCalculator singleton. Each enable
 * getter combines the stored flag with the hardware definition in GD.SystemSettings. Flash
 * durations are validated on set by GetValidFlashDuration, which branches on the FPGA type. The
 * trailing public methods implement IIlluminationTimingsCalculator by forwarding to the same
 * singleton.
 */
using AuxiliaryFunctions;
using System;

namespace Brilato.Core
{
    public class nqIlluminationSetting : nqBaseInspectionSetting, TubeContracts.Hardware.IIlluminationSettings, TubeContracts.Hardware.IIlluminationTimingsCalculator
    {
        /// <summary>
        /// UV and both back lights start disabled, while the front light flag starts true.
        /// </summary>
        private bool uvLightEnabled = false;
        /// <summary>
        /// Durations and their upper limits are kept as TimeSpan fields and are written only
        /// through the microsecond properties below.
        /// </summary>
        private TimeSpan uvLightFlashDuration = AuxiliaryFunctions.nqConst.FlashDurationDefault;
        private TimeSpan uvLightMaxDuration = AuxiliaryFunctions.nqConst.MaxDurationDefaultUV;
        private TimeSpan frontLightFlashDuration = AuxiliaryFunctions.nqConst.FlashDurationDefault;
        private TimeSpan frontLightMaxDuration = AuxiliaryFunctions.nqConst.MaxDurationDefaultUV;
        private bool backLight1Enabled = false;
        private TimeSpan backLight1FlashDuration = AuxiliaryFunctions.nqConst.FlashDurationDefault;
        private TimeSpan backLight1MaxDuration = AuxiliaryFunctions.nqConst.MaxDurationDefaultUV;
        private bool backLight2Enabled = false;
        private TimeSpan backLight2FlashDuration = AuxiliaryFunctions.nqConst.FlashDurationDefault;
        private TimeSpan backLight2MaxDuration = AuxiliaryFunctions.nqConst.MaxDurationDefaultUV;

        /// <summary>
        /// This is read on every call, so duration validation follows the hardware definition
        /// current at the time of the set, not at construction.
        /// </summary>
        private bool IsFpga5M570 => GD.SystemSettings.HardwareDefinition.HasFpgaType5M570;
        /// <summary>
        /// Every conversion and validation in this class goes through this one shared instance.
        /// </summary>
        private Illumination.IlluminationTimingsCalculator TimingsCalculator => Illumination.IlluminationTimingsCalculator.Instance;

        #region front light

        /// <summary>
        /// Because the setter is private, outside code changes this only through WhiteLightEnabled,
        /// which writes it with no hardware check.
        /// </summary>
        public bool FrontLightEnabled { get; private set; } = true;
        public bool WhiteLightEnabled
        {
            get
            {
                // This reads false when the hardware has no main front light, even if the stored
                // flag is true; the UV and back light getters follow the same pattern with their
                // own hardware flags.
                return FrontLightEnabled && GD.SystemSettings.HardwareDefinition.HasMainFrontLight;
            }
            set
            {
                FrontLightEnabled = value;
            }
        }
        /// <summary>
        /// XmlIgnore keeps the TimeSpan out of XML, so only the int microsecond property is stored,
        /// and loading it runs the value through GetValidFlashDelay again.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan FrontLightFlashDelay { get; private set; } = AuxiliaryFunctions.nqConst.FlashDelayDefault;
        public int WhiteLightFlashDelay_us
        {
            get => TimingsCalculator.RoundedMicronsFromTimeSpan(FrontLightFlashDelay);
            set => FrontLightFlashDelay = TimingsCalculator.GetValidFlashDelay(value);
        }
        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan FrontLightFlashDuration
        {
            get
            {
                // ToMicrons returns a double and the uint cast truncates, so for example 12.7 us
                // becomes 12 before being snapped to the nearest supported duration.
                // WhiteLightFlashDuration_us rounds instead, so the two can disagree.
                return TimingsCalculator.GetNearestFlashDuration((uint)TimingsCalculator.ToMicrons(frontLightFlashDuration));
            }
        }
        public uint WhiteLightFlashDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(frontLightFlashDuration);
            // What is stored is the validated result, so reading the property back can give a
            // different number than was written.
            set => frontLightFlashDuration = GetValidFlashDuration(value, (uint)TimingsCalculator.ToMicrons(frontLightMaxDuration));
        }

        public uint WhiteLightMaxDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(frontLightMaxDuration);
            // The maximum is stored as given, with no range check.
            set => frontLightMaxDuration = TimingsCalculator.FromMicrons(value);
        }

        #endregion front light

        #region UV light

        public bool UVLightEnabled
        {
            get
            {
                return uvLightEnabled && GD.SystemSettings.HardwareDefinition.HasMainUVLight;
            }
            set
            {
                uvLightEnabled = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan UVLightFlashDelay { get; private set; } = AuxiliaryFunctions.nqConst.FlashDelayDefault;
        public int UVLightFlashDelay_us
        {
            get => TimingsCalculator.RoundedMicronsFromTimeSpan(UVLightFlashDelay);
            // A delay written here comes back rounded to whole microseconds by the getter.
            set => UVLightFlashDelay = TimingsCalculator.GetValidFlashDelay(value);
        }

        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan UVLightFlashDuration => TimingsCalculator.GetNearestFlashDuration((uint)TimingsCalculator.ToMicrons(uvLightFlashDuration));
        public uint UVLightFlashDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(uvLightFlashDuration);
            set => uvLightFlashDuration = GetValidFlashDuration(value, (uint)TimingsCalculator.ToMicrons(uvLightMaxDuration));
        }

        public uint UVLightMaxDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(uvLightMaxDuration);
            set => uvLightMaxDuration = TimingsCalculator.FromMicrons(value);
        }
        #endregion  UV light

        #region back light 1

        public bool BackLight1Enabled
        {
            get
            {
                return backLight1Enabled && GD.SystemSettings.HardwareDefinition.HasMainBackLight;
            }
            set
            {
                backLight1Enabled = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan BackLight1FlashDelay { get; private set; } = AuxiliaryFunctions.nqConst.FlashDelayDefault;
        public int BackLight1FlashDelay_us
        {
            get => TimingsCalculator.RoundedMicronsFromTimeSpan(BackLight1FlashDelay);
            set => BackLight1FlashDelay = TimingsCalculator.GetValidFlashDelay(value);
        }

        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan BackLight1FlashDuration => TimingsCalculator.GetNearestFlashDuration((uint)TimingsCalculator.ToMicrons(backLight1FlashDuration));
        public uint BackLight1FlashDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(backLight1FlashDuration);
            // This shares the same validation path as the front and UV lights, so the FPGA type
            // decides how the value is adjusted.
            set => backLight1FlashDuration = GetValidFlashDuration(value, (uint)TimingsCalculator.ToMicrons(backLight1MaxDuration));
        }

        public uint BackLight1MaxDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(backLight1MaxDuration);
            set => backLight1MaxDuration = TimingsCalculator.FromMicrons(value);
        }
        #endregion back light 1

        #region back light 2

        public bool BackLight2Enabled
        {
            get
            {
                return backLight2Enabled && GD.SystemSettings.HardwareDefinition.HasMainBackLight2;
            }
            set
            {
                backLight2Enabled = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan BackLight2FlashDelay { get; private set; } = AuxiliaryFunctions.nqConst.FlashDelayDefault;
        public int BackLight2FlashDelay_us
        {
            get => TimingsCalculator.RoundedMicronsFromTimeSpan(BackLight2FlashDelay);
            set => BackLight2FlashDelay = TimingsCalculator.GetValidFlashDelay(value);
        }

        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan BackLight2FlashDuration => TimingsCalculator.GetNearestFlashDuration((uint)TimingsCalculator.ToMicrons(backLight2FlashDuration));

        public uint BackLight2FlashDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(backLight2FlashDuration);
            set => backLight2FlashDuration = GetValidFlashDuration(value, (uint)TimingsCalculator.ToMicrons(backLight2MaxDuration));
        }

        public uint BackLight2MaxDuration_us
        {
            get => (uint)TimingsCalculator.RoundedMicronsFromTimeSpan(backLight2MaxDuration);
            set => backLight2MaxDuration = TimingsCalculator.FromMicrons(value);
        }
        #endregion back light 2

        /// <summary>
        /// With no initializer this starts at TimeSpan.Zero, and the microsecond setter applies no
        /// validation, so negative offsets are kept as written.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public TimeSpan ExposureTimeOffset { get; private set; }

        public int ExposureTimeOffsetInMicrons
        {
            get => TimingsCalculator.RoundedMicronsFromTimeSpan(ExposureTimeOffset);
            set => ExposureTimeOffset = TimingsCalculator.FromMicrons(value);
        }

        /// <summary>
        /// On the 5M570 FPGA, zero gives a zero duration and any other value is handed to the
        /// calculator's GetValidInputDurations. On other FPGAs the value is passed to LimitValue
        /// between MinimumExposureTime and MaxDurationBefore5M570, converted to microseconds, so a
        /// zero input is raised to the minimum exposure time.
        /// </summary>
        private TimeSpan GetValidFlashDuration(uint value, uint max = 255)
        {
            if(IsFpga5M570)
            {
                if(value == 0)
                {
                    return new TimeSpan(0);
                }
                else return TimingsCalculator.GetValidInputDurations(value);
            }
            else
            {
                var max_duration_us = TimingsCalculator.ToMicrons(nqConst.MaxDurationBefore5M570);
                var min_duration_us = TimingsCalculator.ToMicrons(nqConst.MinimumExposureTime);

                return TimingsCalculator.FromMicrons(AuxMath.LimitValue<double>(value, min_duration_us, max_duration_us));
            }
        }

        /// <summary>
        /// These interface members call the same singleton that TimingsCalculator returns, so using
        /// this object as an IIlluminationTimingsCalculator gives the same results as the
        /// calculator itself.
        /// </summary>
        public double ToMicrons(TimeSpan timeSpan)
        {
            return Illumination.IlluminationTimingsCalculator.Instance.ToMicrons(timeSpan);
        }

        public TimeSpan FromMicrons(double microns)
        {
            return Illumination.IlluminationTimingsCalculator.Instance.FromMicrons(microns);
        }

        public TimeSpan GetValidInputDurations(uint inputValue)
        {
            return Illumination.IlluminationTimingsCalculator.Instance.GetValidInputDurations(inputValue);
        }

        public TimeSpan GetValidFlashDelay(int value)
        {
            return Illumination.IlluminationTimingsCalculator.Instance.GetValidFlashDelay(value);
        }

        public TimeSpan GetNearestFlashDuration(uint rounded)
        {
            return Illumination.IlluminationTimingsCalculator.Instance.GetNearestFlashDuration(rounded);
        }
    }
}
