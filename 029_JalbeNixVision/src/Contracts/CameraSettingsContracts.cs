using System.ComponentModel;
using System.Drawing;

namespace JalbeNix.Vision.Contracts
{
    /// <summary>
    /// Settings of an opened camera as the driver applies them.
    /// </summary>
    public interface ICameraSettings
    {
        IAoiSettings AoiSettings { get; }
        bool ApplyMirroringOnCamera { get; }
        bool MirrorUpDown { get; }
        Size SensorSize { get; }

        /// <summary>
        /// Writes the stored settings onto the device again, e.g. after it was reconnected.
        /// </summary>
        void Reload();
    }

    public interface IAoiSettings
    {
        int StartOffset { get; }
        int ExpansionSize { get; }
    }

    public interface IBlackLevelSettings
    {
        bool AutoModeEnabled { get; set; }
        double Offset { get; set; }
    }

    public interface IGainSettings
    {
        int MasterGain { get; set; }
        bool BoostEnabled { get; set; }
        int RedGain { get; set; }
        int GreenGain { get; set; }
        int BlueGain { get; set; }
    }

    /// <summary>
    /// Stored per-camera settings that can take the values of another instance.
    /// </summary>
    public interface IAssignableCameraSettings
    {
        bool MirrorUpDown { get; }
        bool ApplyMirroringOnCamera { get; }
        IBlackLevelSettings BlackLevelSettings { get; }
        IGainSettings GainSettings { get; }
        void Assign(IAssignableCameraSettings other);
    }

    /// <summary>
    /// Marks stored camera settings whose device values may be written (no member is called
    /// through it).
    /// </summary>
    public interface IWriteableCameraDeviceSettings
    {
    }

    /// <summary>
    /// The stored settings of one camera, by serial number.
    /// </summary>
    public interface ICameraSettingsProxy
    {
        string SerialNumber { get; set; }
        IAssignableCameraSettings CameraSettings { get; set; }
        void Assign(object other);
    }

    public interface IOverloadHandlerSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Lets the driver drop frames itself when the PC falls behind.
        /// </summary>
        bool DriverSkipOverloadFramesEnabled { get; }

        /// <summary>
        /// 0: never check, 1: every stripe, n: every n-th stripe.
        /// </summary>
        int CheckOverloadStatusEverySoManyStripes { get; set; }

        double MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages { get; set; }
        int MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain { get; set; }
    }

    /// <summary>
    /// Which error codes of the camera drivers count as error, warning or information, and
    /// which are ignored.
    /// </summary>
    public interface ICameraStatusSettings : JalbeNix.ServiceRegistry.ISettings
    {
        System.Collections.Generic.List<string> ErrorEntries { get; set; }
        System.Collections.Generic.List<string> WarningEntries { get; set; }
        System.Collections.Generic.List<string> InfoEntries { get; set; }
        System.Collections.Generic.List<string> EntriesToIgnore { get; set; }
        bool ResetButtonIsVisible { get; set; }
    }

    /// <summary>
    /// A named value of a device setting (shutter mode, Bayer layout, colour processing).
    /// </summary>
    public class HardwareDefinitionEntry
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }

    /// <summary>
    /// Base of settings parts that copy all their properties from another instance.
    /// </summary>
    public abstract class AssignableSettingsBase
    {
        public void Assign(object other)
        {
            AuxiliaryFunctions.Reflection.AssignFromOther(other, this);
        }
    }
}
