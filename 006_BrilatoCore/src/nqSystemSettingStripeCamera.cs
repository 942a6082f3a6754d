/*
 * Plain public fields with default values for stripe camera settings: camera shifts, a hidden
 * bottom AOI extension, and reconnect and next-image wait timeouts in milliseconds.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;
using AuxiliaryFunctions;
using System.Windows;
namespace Brilato.Core
{
    public class nqSystemSettingStripeCamera
    {
        public int CameraHShift = 8;
        public int CameraVShift = 6;
        public int HiddenCameraAoiExtensionBottom = 1;
        public int ReconnectTimeout_ms = 20000;
        public int WaitForNextImageMasterCameraTimeout_ms = 1000;

    }
}
