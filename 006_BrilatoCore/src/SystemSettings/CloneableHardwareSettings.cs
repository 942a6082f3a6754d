/*
 * Holds a copy of the hardware settings as plain auto-properties, with no clamping, no change
 * notification and no derived values in its own code. HardwareSettings.Clone creates one and fills
 * it through Reflection.AssignFromOther, so values that HardwareSettings computes, such as
 * MaxEncoderPulses or the camera counts, are stored here as ordinary numbers. Changing the
 * original afterwards does not reach the copy.
 */
using JalbeNix.ServiceRegistry;
using System.ComponentModel;
using TubeContracts.Hardware;

namespace Brilato.Core.SystemSettings
{
    class CloneableHardwareSettings : BaseSettingsClone, IHardwareSettings, INotifyPropertyChanged
    {
        public int I2CFrequencyKHz { get; set; }

        public double StripeCameraResolutionMM { get; set; }

        private string[] m_SerialNumbers = new string[0];
        /// <summary>
        /// The setter stores a copy of the incoming array, so later writes to the caller's array do
        /// not alter this object. A null value throws a NullReferenceException from Clone, and the
        /// getter returns the stored array itself.
        /// </summary>
        public string[] CameraSerialNumbers { get => m_SerialNumbers; set => m_SerialNumbers = (string[])value.Clone(); }

        public string ControllerVersion { get; set; }

        public int FullNumberOfCamerasExpected { get; set; }

        public int NumberOfStripeCamerasExpected { get; set; }

        public bool TraversingCameraExpected { get; set; }

        public int TraversingCameraWaitForNextImageTimeout_ms { get; set; }

        public bool UseDefaultScreenPixelDensity { get; set; }

        public double EncoderResolution_mm { get; set; }

        public double StripeCamera_EncoderResolution_multiplier { get; set; }

        public double TraversingCamera_EncoderResolution_mm { get; set; }

        public double TraversingCameraSyncLedsResolution_mm { get; set; }

        public int I2CRegisterAddress { get; set; }

        public int MaxEncoderPulses { get; set; }

        public bool HasMainFrontLight { get; set; }

        public bool HasMainUVLight { get; set; }

        public bool HasMainBackLight { get; set; }

        public bool HasMainBackLight2 { get; set; }

        public string CameraSerialNumberOfTraversingCamera { get; set; }

        public int MasterIndex { get; set; }

        public double SoftwareTriggerSpeed { get; set; }

        public bool SoftwareTrigger { get; set; }

        public RewinderType RewinderType { get; set; }

        public string RewinderToolPath { get; set; }

        public bool ShowNumPadForRewinderTool { get; set; }

        public int RelaysCount { get; set; }

        public int ProcessingLinesPerRepeat { get; set; }

        public bool HasMirror { get; set; }

        public IOPins[] TenLaneIOPins { get; set; }
    }
}
