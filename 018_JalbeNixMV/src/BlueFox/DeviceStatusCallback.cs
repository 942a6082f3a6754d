/*
 * Translates the driver's device state into the program's DeviceStatus and forwards it to the
 * camera. The callback ignores its component and userData arguments and reads the state afresh
 * from camera.Device. Dropped, unknown or unlisted states all count as Absent.
 */
using mv.impact.acquire;
using JalbeNix.Vision.Enums;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// Passes each change of the device state on to the camera's DeviceStatusChanged.
    /// </summary>
    internal class DeviceStatusCallback : ComponentCallback
    {
        private readonly Camera camera;

        public DeviceStatusCallback(Camera camera)
        {
            this.camera = camera;
        }

        protected override void execute(Component component, object userData)
        {
            switch (camera.Device.state.read())
            {
                case TDeviceState.dsPresent:
                    camera.NotifyDeviceStatusChanged(DeviceStatus.Present);
                    break;
                case TDeviceState.dsInitializing:
                    camera.NotifyDeviceStatusChanged(DeviceStatus.Initializing);
                    break;
                case TDeviceState.dsUnreachable:
                    camera.NotifyDeviceStatusChanged(DeviceStatus.Unreachable);
                    break;
                case TDeviceState.dsPowerDown:
                    camera.NotifyDeviceStatusChanged(DeviceStatus.PowerDown);
                    break;
                // Every state not matched above, whatever the driver adds, is reported as Absent.
                default:
                    camera.NotifyDeviceStatusChanged(DeviceStatus.Absent);
                    break;
            }
        }
    }
}
