/*
 * Mutable camera settings that serialize to XML, with a black level part and a gain part nested
 * inside. Assign copies another instance's values into this one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;

namespace JalbeNix.Vision.Settings
{
    public class
        AssignableCameraSettings : IAssignableCameraSettings, IWriteableCameraDeviceSettings
    {
        public AssignableCameraSettings()
        {
            // The nested objects are created here and their setters are private, so Assign can
            // cast to the concrete types and copy into the same objects.
            BlackLevelSettings = new AssignableBlackLevelSettings();
            GainSettings = new AssignableGainSettings();
        }

        public Rectangle Aoi { get; set; }
        public bool MirrorUpDown { get; set; }
        public bool MirrorLeftRight { get; set; }

        /// <summary>
        /// Excluded from XML, with ExposureTimeTicks serialized in its place; for example 10 ms is
        /// stored as 100,000 ticks.
        /// </summary>
        [XmlIgnore]
        public TimeSpan ExposureTime
        {
            get => TimeSpan.FromTicks(ExposureTimeTicks);
            set => ExposureTimeTicks = value.Ticks;
        }

        public long ExposureTimeTicks { get; set; }
        public IBlackLevelSettings BlackLevelSettings { get; private set; }
        public IGainSettings GainSettings { get; private set; }
        public bool ExternalTriggerIsEnabled { get; set; }
        public HardwareDefinitionEntry ShutterMode { get; set; }
        public ColorSaturationUVParameter ColorSaturationUVChannelBased { get; set; }
        /// <summary>
        /// Holds 2 until assigned or deserialized.
        /// </summary>
        public double ColorSaturationByMatrixCalculation { get; set; } = 2;
        public double FrameRate { get; set; }
        public HardwareDefinitionEntry BayerDefinition { get; set; }
        public bool ApplyMirroringOnCamera { get; set; }
        public double DigitalGain { get; set; }
        public HardwareDefinitionEntry ColorProcessingMode { get; set; }

        public void Assign(IAssignableCameraSettings other)
        {
            // BlackLevelSettings and GainSettings are named to AssignFromOther and then copied
            // separately into the existing nested objects, so their references stay the same.
            Reflection.AssignFromOther(other, this, nameof(BlackLevelSettings), nameof(GainSettings));
            (BlackLevelSettings as AssignableBlackLevelSettings).Assign(other.BlackLevelSettings);
            (GainSettings as AssignableGainSettings).Assign(other.GainSettings);
        }
    }
}
