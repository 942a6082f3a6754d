/*
 * Exception for a device that could not be opened; CameraService.LoadDevice throws it when no
 * loader lists the requested device.
 */
using System;

namespace JalbeNix.Vision.Exceptions
{
    public class DeviceLoadFailedException : Exception
    {
        public DeviceLoadFailedException(string message) : base(message)
        {
        }
    }
}
