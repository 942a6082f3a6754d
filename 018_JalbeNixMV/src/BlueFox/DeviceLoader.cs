/*
 * Lists the attached BlueFox cameras, opens one as a Camera and reads sensor sizes, all through
 * the vendor's DeviceManager. The installed driver version is read from the file of the assembly
 * that holds DeviceManager, and IsInstalled is true only when that read succeeds. LoadDevice makes
 * sure a proxy settings object exists before it builds the Camera. The caller gets that proxy back
 * through the ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using mv.impact.acquire;
using mv.impact.acquire.GenICam;
using NLog;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.DriverContracts;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Extensions;
using JalbeNix.Vision.Settings;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// The BlueFox camera driver as the camera service finds it in this "*.Camera.dll".
    /// </summary>
    public class DeviceLoader : IDriverDeviceLoader
    {
        /// <summary>
        /// Compared with each device's family string. Devices of any other family are listed only
        /// when showAllDevices is set.
        /// </summary>
        private const string Family = "mvBlueFOX3";
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static IDriverDeviceLoader Instance { get; } = new DeviceLoader();

        public string Name => "BlueFox";

        public string SettingsDirectory { get; set; }

        public FileVersionInfo InstalledDriverVersion => FileVersionInfo.GetVersionInfo(typeof(DeviceManager).Assembly.Location);

        /// <summary>
        /// Installed when the vendor's driver assembly can be loaded.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                try
                {
                    return InstalledDriverVersion != null;
                }
                catch (Exception e)
                {
                    // Any exception while reading the version, such as the vendor assembly failing
                    // to load, is logged and means not installed.
                    log.Info("BlueFox driver not installed: {0}", e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// The BlueFox cameras the driver sees; showAllDevices lists its other devices too.
        /// </summary>
        public IEnumerable<AttachedDeviceInfo> GetAttachedDevices(bool showAllDevices)
        {
            var devices = new List<AttachedDeviceInfo>();
            // Devices are read by index on each call, so the list reflects what the driver sees at
            // that moment.
            for (var i = 0; i < DeviceManager.deviceCount; i++)
            {
                var device = DeviceManager.getDevice(i);
                if (showAllDevices || device.family.readS() == Family)
                    devices.Add(new AttachedDeviceInfo(device.serial.readS(), device.product.readS()));
            }
            return devices;
        }

        public IAcquisitionDevice LoadDevice(AttachedDeviceInfo deviceInfo, DeviceUsage deviceUsage,
            IOverloadHandlerSettings overloadHandlerSettings, string settingsFileSuffix, ref ProxySettings proxySettings)
        {
            log.Info("Opening {0} {1} as {2}", deviceInfo.Model, deviceInfo.SerialNumber, deviceUsage);
            // A null proxy is replaced by a new one for this serial, and the caller keeps it
            // through the ref parameter. A proxy passed in is used as it is, without checking its
            // serial.
            if (proxySettings == null)
                proxySettings = new ProxySettings { SerialNumber = deviceInfo.SerialNumber };
            return new Camera(deviceInfo.SerialNumber, InstalledDriverVersion.ToVersion(), proxySettings);
        }

        public Size GetSensorSize(string serial)
        {
            // Reads the sensor size straight from the device found by serial, without opening a
            // Camera.
            var imageFormat = new ImageFormatControl(DeviceManager.getDeviceBySerial(serial));
            return new Size((int)imageFormat.sensorWidth.read(), (int)imageFormat.sensorHeight.read());
        }
    }
}
