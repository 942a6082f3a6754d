/*
 * Declares the rewinder kinds and the hardware settings contract, which raises PropertyChanged.
 * Units sit in the property names (KHz, _mm, _ms), and some members are get-only while most can be
 * set.
 */
using System.ComponentModel;
using JalbeNix.Controller.Contracts;

namespace TubeContracts.Hardware;

/// <summary>
/// None is 0, so a default RewinderType means no rewinder.
/// </summary>
public enum RewinderType
{
    None,
    Horizontal,
    Vertical
}

public interface IHardwareSettings : INotifyPropertyChanged
{
    int I2CFrequencyKHz { get; set; }
    double StripeCameraResolutionMM { get; set; }

    string[] CameraSerialNumbers { get; set; }

    string ControllerVersion { get; set; }

    /// <summary>
    /// Both camera counts are get-only here, unlike CameraSerialNumbers, so callers cannot assign
    /// them through this interface.
    /// </summary>
    int FullNumberOfCamerasExpected { get; }
    int NumberOfStripeCamerasExpected { get; }

    bool TraversingCameraExpected { get; set; }

    int TraversingCameraWaitForNextImageTimeout_ms { get; set; }
    bool UseDefaultScreenPixelDensity { get; set; }

    double EncoderResolution_mm { get; set; }

    double StripeCamera_EncoderResolution_multiplier { get; set; }

    double TraversingCamera_EncoderResolution_mm { get; }
    double TraversingCameraSyncLedsResolution_mm { get; }

    int I2CRegisterAddress { get; set; }

    int MaxEncoderPulses { get; }
    bool HasMainFrontLight { get; set; }
    bool HasMainUVLight { get; set; }
    bool HasMainBackLight { get; set; }
    bool HasMainBackLight2 { get; set; }

    string CameraSerialNumberOfTraversingCamera { get; }

    int MasterIndex { get; set; }

    double SoftwareTriggerSpeed { get; set; }

    bool SoftwareTrigger { get; set; }

    IOPins[] TenLaneIOPins { get; set; }

    RewinderType RewinderType { get; set; }
    string RewinderToolPath { get; set; }
    bool ShowNumPadForRewinderTool { get; set; }

    int RelaysCount { get; set; }

    int ProcessingLinesPerRepeat { get; set; }
}
