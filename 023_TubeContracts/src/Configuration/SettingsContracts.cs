using System.ComponentModel;

namespace TubeContracts.Configuration
{
    public interface IStripeCameraSettings : INotifyPropertyChanged
    {
        int StripeCameraSensorWidthPX { get; }
    }

    public interface IAutoWasteSettings : INotifyPropertyChanged
    {
    }

    public interface IDefectViewEnhancementSettings : INotifyPropertyChanged
    {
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
