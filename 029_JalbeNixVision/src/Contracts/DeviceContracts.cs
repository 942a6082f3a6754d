using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Settings;

namespace JalbeNix.Vision.Contracts
{
    /// <summary>
    /// Image data of one stripe; Unlock hands its buffer back to the driver.
    /// </summary>
    public interface ISimpleCameraStripe
    {
        IntPtr Data { get; }
        void Unlock();
    }

    public interface ICameraStripe : ISimpleCameraStripe
    {
        TimeSpan TimeStamp { get; }
    }

    /// <summary>
    /// One counted error code of a camera.
    /// </summary>
    public interface ICameraError
    {
        string ErrorCode { get; }
        CameraErrorType ErrorType { get; }
        CameraErrorSeverity Severity { get; }
        int Count { get; set; }
    }

    public interface IAcquisitionStatistics
    {
        bool OverloadHandlerActive { get; }
        double OverloadHandlerThreshold { get; }
        double OverloadHandlerCameraBufferFillState { get; }
    }

    /// <summary>
    /// Strobe and trigger lines of a camera.
    /// </summary>
    public interface ICameraIO
    {
    }

    /// <summary>
    /// The values a device offers for its settings.
    /// </summary>
    public interface IDeviceDefinitions
    {
    }

    /// <summary>
    /// Raw I2C access through a camera.
    /// </summary>
    public interface II2C
    {
        void Write(byte[] data);
        void ConfigureGPIOForI2C();
    }

    /// <summary>
    /// The camera service: every installed driver, the opened devices and their error counts.
    /// </summary>
    public interface IDeviceLoader
    {
        string SettingsDirectory { get; set; }
        IEnumerable<FileVersionInfo> AvailableDrivers { get; }
        List<IAcquisitionDevice> Devices { get; }
        Dictionary<string, List<ICameraError>> AllCameraErrors { get; }
        CameraStatusErrorLevel ErrorLevel { get; set; }
        string WorstCamera { get; }

        IAcquisitionDevice LoadDevice(AttachedDeviceInfo deviceInfo, DeviceUsage deviceUsage,
            IOverloadHandlerSettings overloadHandlerSettings, string settingsFileSuffix, ref ProxySettings proxySettings);
        IEnumerable<AttachedDeviceInfo> GetAttachedDevices(bool showAllDevices = false, List<string> suppressedDeviceFamilies = null);
        void UnloadAllDevices();
        Size GetSensorSize(string serial);
    }
}
