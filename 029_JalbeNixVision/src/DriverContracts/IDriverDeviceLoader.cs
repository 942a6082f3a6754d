/*
 * Declares what one camera driver provides: its name and installed version, the settings
 * directory, the attached devices, opening one of them and the sensor size of a camera by serial.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Settings;

namespace JalbeNix.Vision.DriverContracts
{
    /// <summary>
    /// One camera driver. A "*.Camera.dll" offers it through a public static "Instance" property.
    /// </summary>
    public interface IDriverDeviceLoader
    {
        string Name { get; }
        string SettingsDirectory { get; set; }
        FileVersionInfo InstalledDriverVersion { get; }
        bool IsInstalled { get; }

        IEnumerable<AttachedDeviceInfo> GetAttachedDevices(bool showAllDevices);
        /// <summary>
        /// proxySettings is passed by ref, so the driver may replace the caller's settings object.
        /// </summary>
        IAcquisitionDevice LoadDevice(AttachedDeviceInfo deviceInfo, DeviceUsage deviceUsage,
            IOverloadHandlerSettings overloadHandlerSettings, string settingsFileSuffix, ref ProxySettings proxySettings);
        Size GetSensorSize(string serial);
    }
}
