/*
 * Declares what a driver's opened camera offers: identity and version data, settings and
 * statistics, I/O and I2C access, and the calls that size image buffers, start and stop
 * acquisition and wait for image stripes. Errors and connection changes reach listeners through
 * the two events.
 */
using System;
using System.Runtime.CompilerServices;
using JalbeNix.Vision.Enums;

namespace JalbeNix.Vision.Contracts
{
    /// <summary>
    /// An opened camera as a driver hands it out.
    /// </summary>
    public interface IAcquisitionDevice : IDisposable
    {
        /// <summary>
        /// serial, error type, error code name, error number.
        /// </summary>
        event Action<string, CameraErrorType, string, int> CameraErrorOccurred;

        event Action<DeviceStatus> DeviceStatusChanged;

        string SerialNumber { get; }
        string Model { get; }
        DeviceType DeviceType { get; }
        int DeviceID { get; }
        Version Firmware { get; }
        Version CurrentDriverVersion { get; }
        ICameraSettings Settings { get; }
        IAcquisitionStatistics Statistics { get; }
        ICameraIO CameraIO { get; }
        II2C I2C { get; }
        bool IsGrayScale { get; }
        IDeviceDefinitions DeviceDefinitions { get; }
        bool DeviceStarted { get; }
        bool HasBuffersInUse { get; }

        void InitializeImageMemory(int numberOfBuffers, int imageBufferHeight);
        /// <summary>
        /// The result tells how the wait ended; a stripe handed out keeps its buffer until the
        /// stripe's Unlock gives it back to the driver.
        /// </summary>
        AcquisitionResult WaitForImage(TimeSpan timeout, out ICameraStripe stripe);
        void StartDevice();
        void StopDevice();
        void UnlockAllBuffers();
        /// <summary>
        /// CallerMemberName fills caller with the calling member's name when the argument is left
        /// out.
        /// </summary>
        void ImageRequestReset([CallerMemberName] string caller = "");
        void SetTimeout(TimeSpan timeout);
        void ExitCamera();
        void ConfigureGPIOForI2C();
        void NotifyDeviceStatusChanged(DeviceStatus status);
        II2C CreateI2cObject(byte i2cDeviceAddress);
        void RefreshOverloadHandler();

        /// <summary>
        /// (buffers not attached to the driver, all buffers).
        /// </summary>
        (int, int) GetCameraBufferStatus();
    }
}
