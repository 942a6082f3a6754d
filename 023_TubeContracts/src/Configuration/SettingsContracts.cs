using System.ComponentModel;

namespace TubeContracts.Configuration
{
    public interface IStripeCameraSettings : INotifyPropertyChanged
    {
        int StripeCameraSensorWidthPX { get; }
        /// <summary>The camera IDs in the order their stripes are copied side by side (reversed when the view is mirrored).</summary>
        int[] CameraIDSequenceForCopyStripe { get; }
    }

    public interface IAutoWasteSettings : INotifyPropertyChanged
    {
        bool AutoWasteEnabled { get; }
        AutoWasteMode AutoWasteMode { get; set; }
        /// <summary>Defective repeats in a row that start the waste of a lane (at least 1).</summary>
        int ActivationCount { get; set; }
        /// <summary>Repeats left uninspected after a waste decision.</summary>
        int SkipInspectionCount { get; }
        int MinFastWebModeSpeed_m_per_min { get; set; }
        bool StoreSamples { get; set; }
        int SampleDistance { get; set; }
    }

    public interface IDefectViewEnhancementSettings : INotifyPropertyChanged
    {
        /// <summary>Each defect area is also saved as a PNG in the debug folder.</summary>
        bool GenerateDebugDefectAreaImages { get; }
        int NumberOfBlobsToEnhancePerBlobFilter { get; }
    }

    /// <summary>
    /// Configuration of one digital input pin.
    /// </summary>
    public interface IPinConfig : INotifyPropertyChanged
    {
        int Channel { get; set; }
        bool Enabled { get; set; }
        Triggers Trigger { get; set; }
        Functions Function { get; set; }
        string FunctionConfigText { get; set; }
        IFunctionConfig FunctionConfig { get; }
    }
}
