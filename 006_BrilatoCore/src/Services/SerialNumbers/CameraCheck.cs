/*
 * Offers one static call that fetches the vision device loader from the service registry and asks
 * it for the attached devices.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using TubeContracts.Infrastructure;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Services.SerialNumbers
{
    public static class CameraCheck
    {
        static IDeviceLoader CameraService => ServiceExtensions.Services[ServiceType.Vision_DeviceLoader] as IDeviceLoader;
        public static void GetCameraInfos()
        {
            
            var res = CameraService.GetAttachedDevices();

        }

    }

}
