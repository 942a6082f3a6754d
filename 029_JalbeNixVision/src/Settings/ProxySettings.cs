/*
 * Pairs a camera serial number with its camera settings. Assign copies another ProxySettings'
 * values and sends CameraSettings through that object's own Assign, which fills the existing
 * settings object.
 */
using AuxiliaryFunctions;
using JalbeNix.Vision.Contracts;

namespace JalbeNix.Vision.Settings
{
    public class ProxySettings : ICameraSettingsProxy
    {
        public string SerialNumber { get; set; }

        public void Assign(object other)
        {
            var otherProxy = other as ProxySettings;
            Reflection.AssignFromOther(otherProxy, this, nameof(CameraSettings));

            CameraSettings.Assign(otherProxy.CameraSettings);
        }

        public IAssignableCameraSettings CameraSettings { get; set; } = new AssignableCameraSettings();
    }
}
