/*
 * Camera configuration contract that extends INotifyPropertyChanged, so views can bind to and
 * observe these settings. UseVision is read-only, unlike VisionInterfaceEnabled, and the two
 * thread priorities use System.Threading.ThreadPriority values.
 */
using System.ComponentModel;
using System.Threading;

namespace TubeContracts.Hardware;

public interface ICameraSettings : INotifyPropertyChanged
{
    int BlackLevelOffset { get; set; }
    bool BlackLevelModeAuto { get; set; }
    bool ApplyMirroringOnCamera { get; set; }
    bool VisionInterfaceEnabled { get; set; }
    bool UseVision { get; }
    bool EnableStripeCamerasMissingTriggerDetection { get; set; }
    int NumberOfMissingTriggerAsEmergencyError { get; set; }
    ThreadPriority CameraThreadPriority { get; set; }
    ThreadPriority DataProcessingThreadPriority { get; set; }
    bool CombineStripes { get; set; }
    string BayerFilter { get; set; }
    int CopyThreadCount { get; set; }
}
