/*
 * Tells whether settings may be saved while a camera runs. It is true only for a non-null device
 * of type Ueye and false for null.
 */
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Enums;

namespace JalbeNix.Vision.Extensions
{
    public static class CameraExtensions
    {
        public static bool CanSaveSettingsWhenCameraIsRunning(this IAcquisitionDevice camera)
        {
            return camera != null && camera.DeviceType == DeviceType.Ueye;
        }
    }
}
