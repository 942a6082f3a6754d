/*
 * Finds, opens and closes cameras through driver loaders found by DynamicLoader, and tallies
 * errors for each camera. LoadDevice hands the request to the first loader whose attached devices
 * include an equal AttachedDeviceInfo. The opened device is then subscribed to
 * CameraErrorOccurred, given a preset error list built from the camera status settings, and added
 * to Devices. Each reported error raises a count, is logged according to its severity, and may
 * raise ErrorLevel and set WorstCamera. UnloadAllDevices undoes this: it unsubscribes, exits and
 * disposes each device, then clears the errors and the device list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.DriverContracts;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Exceptions;
using JalbeNix.Vision.Settings;

namespace JalbeNix.Vision.Services
{
    public class CameraService : IDeviceLoader, IService
    {
        private readonly IDriverDeviceLoader[] m_deviceLoaders;
        private string m_settingsDirectory;
        public Dictionary<string, List<ICameraError>> AllCameraErrors { get; } = new Dictionary<string, List<ICameraError>>();

        public List<IAcquisitionDevice> Devices { get; private set; } = new List<IAcquisitionDevice>();

        public CameraService()
        {
            // The service registers itself while it is being constructed, before its loaders
            // exist.
            ServiceExtensions.Register(this);
            var loader = new DynamicLoader();
            // Loaders are discovered once, and this array is a snapshot of them.
            m_deviceLoaders = loader.DeviceLoaders.ToArray();
        }

        /// <summary>
        /// Read from the settings registry again on every access.
        /// </summary>
        private ICameraStatusSettings CameraStatusSettings => ServiceExtensions.Settings[SettingsType.CameraStatus] as ICameraStatusSettings;

        public string SettingsDirectory
        {
            get { return m_settingsDirectory; }
            set
            {
                // The directory is also pushed to every loader, so they share one settings
                // location.
                m_settingsDirectory = value;
                foreach(var deviceLoader in m_deviceLoaders)
                    deviceLoader.SettingsDirectory = value;
            }
        }

        public IEnumerable<FileVersionInfo> AvailableDrivers
        {
            get
            {
                // Lazily yields one driver version per loader, in discovery order.
                foreach (var l in m_deviceLoaders)
                {
                    yield return l.InstalledDriverVersion;
                }
            }
        }

        public ServiceType ServiceType => ServiceType.Camera;

        /// <summary>
        /// Only OnCameraErrorOccurred raises this; nothing in this class lowers it.
        /// </summary>
        public CameraStatusErrorLevel ErrorLevel { get; set; }
        public string WorstCamera { get; private set; }

        public IAcquisitionDevice LoadDevice(AttachedDeviceInfo deviceInfo, DeviceUsage deviceUsage,
            IOverloadHandlerSettings overloadHandlerSettings, string settingsFileSuffix, ref ProxySettings proxySettings)
        {
            foreach (var listDriver in m_deviceLoaders)
            {
                // Devices are enumerated afresh on each call, and a match needs both serial and
                // model to be equal.
                foreach (var device in listDriver.GetAttachedDevices(false))
                {
                    if (device.Equals((deviceInfo)))
                    {
                        // proxySettings is passed by ref, so the driver loader may replace the
                        // caller's object.
                        var cam = listDriver.LoadDevice(deviceInfo, deviceUsage, overloadHandlerSettings, settingsFileSuffix, ref proxySettings);
                        InitializeCameraErrors(cam);
                        Devices.Add(cam);
                        return cam;
                    }
                }
            }
            // Reached when no loader lists the device; nothing is added to Devices.
            throw new DeviceLoadFailedException($"Failed to open {deviceInfo.Model} camera with serial number {deviceInfo.SerialNumber}");
        }

        /// <summary>
        /// Enumerates all attached camera devices
        /// </summary>
        public IEnumerable<AttachedDeviceInfo> GetAttachedDevices(
            bool showAllDevices = false,
            List<string> suppressedDeviceFamilies = null)
        {
            var attachedDevices = new List<AttachedDeviceInfo>();
            foreach (var loader in m_deviceLoaders)
            {
                // A loader is skipped when its Name starts with any suppressed family, so a family
                // "Foo" would skip a loader named "FooCam".
                if (suppressedDeviceFamilies != null && suppressedDeviceFamilies.Count(f => loader.Name.StartsWith(f)) > 0)
                    continue; // skip the camera driver
                attachedDevices.AddRange(loader.GetAttachedDevices(showAllDevices));
            }
            return attachedDevices;
        }

        public void UnloadAllDevices()
        {
            foreach (var dev in Devices)
            {
                // Detaching first means events raised during ExitCamera or Dispose no longer reach
                // OnCameraErrorOccurred.
                dev.CameraErrorOccurred -= OnCameraErrorOccurred;
                dev.ExitCamera();
                dev.Dispose();
            }

            AllCameraErrors.Clear();
            Devices.Clear();
        }

        public Size GetSensorSize(string serial)
        {
            foreach (var loader in m_deviceLoaders)
            {
                // The first loader that lists the serial supplies the size; if none lists it, a
                // general Exception is thrown.
                if (loader.GetAttachedDevices(false).Where(x => x.SerialNumber == serial).FirstOrDefault() != null)
                {
                    return loader.GetSensorSize(serial);
                }
            }
            throw new Exception($"Could not retrieve sensor size for camera {serial}!");
        }

        private void InitializeCameraErrors(IAcquisitionDevice cam)
        {
            cam.CameraErrorOccurred += OnCameraErrorOccurred;

            // A serial already present keeps its existing entries and counts.
            if (!AllCameraErrors.ContainsKey(cam.SerialNumber))
                AllCameraErrors.Add(cam.SerialNumber, GetEmptyErrors());
        }
        /// <summary>
        /// Builds one zero-count entry per configured code, taking its severity from the list it
        /// appears in and omitting ignored codes. A code listed twice gets two entries, and later
        /// lookups find the first of them. Null settings give an empty list.
        /// </summary>
        private List<ICameraError> GetEmptyErrors()
        {
            var errors = new List<ICameraError>();

            var csSettings = CameraStatusSettings;
            if (csSettings != null)
            {
                csSettings.ErrorEntries.ForEach(x => AddToErrorList(x, errors, CameraErrorSeverity.Error));
                csSettings.WarningEntries.ForEach(x => AddToErrorList(x, errors, CameraErrorSeverity.Warning));
                csSettings.InfoEntries.ForEach(x => AddToErrorList(x, errors, CameraErrorSeverity.Info));
            }
            return errors;
        }
        private void AddToErrorList(string error, List<ICameraError> errors, CameraErrorSeverity severity) {
            if (IsValidError(error))
                errors.Add(CreateError(error, severity));
        }
        private bool IsValidError(string error)
        {
            var csSettings = CameraStatusSettings;
            // A null ignore list means no code is ignored.
            if (csSettings.EntriesToIgnore == null)
                return true;
            return !csSettings.EntriesToIgnore.Contains(error);
        }

        private CameraError CreateError(string error, CameraErrorSeverity severity)
        {
            return new CameraError() { Severity = severity, ErrorCode = error, ErrorType = ResolveErrorType(error) };
        }
        private CameraErrorType ResolveErrorType(string error)
        {
            // The prefix decides the type: "DEV_x" gives DeviceStatusError, and a code matching
            // neither prefix gives DriverError.
            if (error.StartsWith("rr"))
                return CameraErrorType.CaptureError;
            if (error.StartsWith("DEV"))
                return CameraErrorType.DeviceStatusError;
            return CameraErrorType.DriverError;
        }
        private void OnCameraErrorOccurred(string serial, CameraErrorType errorType, string errorCode, int errorID)
        {
            if (!IsValidError(errorCode))
                return;
            // The serial's list exists for every device opened through LoadDevice, because
            // InitializeCameraErrors adds it.
            var errors = AllCameraErrors[serial];
            var severity = ErrorLevelFromErrorCode(errorCode);

            // An unknown code gets a new entry carrying the type the device reported, while preset
            // entries keep their prefix-derived type.
            var error = errors.Where(x => x.ErrorCode == errorCode).FirstOrDefault();
            if (error == null)
            {
                error = new CameraError() { ErrorType = errorType, Severity = severity, ErrorCode = errorCode };
                errors.Add(error);
            }
            // Severities ordered above Info are logged: Error at error level, and anything else at
            // warning level.
            if (severity > CameraErrorSeverity.Info)
            {
                var log = $"Received camera error '{errorCode}' [{errorID}] from camera {serial}";
                if(severity == CameraErrorSeverity.Error)
                    m_log.Error(log);
                else
                    m_log.Warn(log);
            }
            error.Count++;
            // A severity of value s sets the level to s + 1 whenever the current level is at most
            // s + 1. An equal level therefore still moves WorstCamera to this serial, so the
            // latest camera at the worst level wins.
            if ((int) ErrorLevel <= (int) severity + 1)
            {
                ErrorLevel = (CameraStatusErrorLevel) ((int) severity + 1);
                WorstCamera = serial;
            }
        }

        /// <summary>
        /// Checks Error, then Warning, then Info; a code in none of the lists is treated as Error.
        /// </summary>
        private CameraErrorSeverity ErrorLevelFromErrorCode(string errorCode)
        {
            if (CameraStatusSettings.ErrorEntries.Where(x => x == errorCode).FirstOrDefault() != null)
                return CameraErrorSeverity.Error;
            if (CameraStatusSettings.WarningEntries.Where(x => x == errorCode).FirstOrDefault() != null)
                return CameraErrorSeverity.Warning;
            if (CameraStatusSettings.InfoEntries.Where(x => x == errorCode).FirstOrDefault() != null)
                return CameraErrorSeverity.Info;

            return CameraErrorSeverity.Error;
        }
        private static readonly ILogger m_log = LogManager.GetCurrentClassLogger();
    }
}
