using System.Drawing;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Settings;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// The settings of an open BlueFox camera: sensor values from the device, the rest from the
    /// stored settings of its serial number.
    /// </summary>
    internal class CameraSettings : ICameraSettings
    {
        private readonly Camera camera;
        private readonly ICameraSettingsProxy proxy;

        /// <summary>
        /// A proxy stored for another serial (or none) is replaced by a new one for this camera.
        /// </summary>
        public CameraSettings(Camera camera, ref ICameraSettingsProxy proxySettings)
        {
            this.camera = camera;
            var serialNumber = camera.Device.serial.readS();
            if (proxySettings?.SerialNumber != serialNumber)
            {
                proxySettings = new ProxySettings { SerialNumber = serialNumber };
            }
            proxy = proxySettings;
            BlackLevelSettings = new BlackLevelSettings(camera);
        }

        public IBlackLevelSettings BlackLevelSettings { get; }

        public IAoiSettings AoiSettings => ServiceExtensions.Settings[SettingsType.StripeCamera] as IAoiSettings;

        public bool ApplyMirroringOnCamera => proxy.CameraSettings.ApplyMirroringOnCamera;

        public bool MirrorUpDown => proxy.CameraSettings.MirrorUpDown;

        public Size SensorSize => new Size((int)camera.ImageFormatControl.sensorWidth.read(), (int)camera.ImageFormatControl.sensorHeight.read());

        /// <summary>
        /// Writes the stored black level onto the device again.
        /// </summary>
        public void Reload()
        {
            BlackLevelSettings.Offset = proxy.CameraSettings.BlackLevelSettings.Offset;
        }
    }
}
