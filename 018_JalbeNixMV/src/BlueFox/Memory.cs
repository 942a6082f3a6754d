/*
 * Rebuilds a camera's list of stripes so that it holds one empty stripe per driver request.
 */
using NLog;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// The capture buffers of a camera: one stripe per driver request.
    /// </summary>
    internal static class Memory
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static void CreateCaptureBuffers(Camera camera, int bufferSizeBytes)
        {
            // Old stripes are cleared first, so repeated calls replace the list instead of growing
            // it.
            FreeCaptureBuffers(camera);
            // The count comes from the driver's request count. bufferSizeBytes is only logged.
            var count = camera.SystemSettings.requestCount.read();
            for (var i = 0; i < count; i++)
            {
                camera.StripeBuffers.Add(new CameraStripe());
            }
            log.Info("Camera {0}: {1} capture buffers of {2} bytes", camera.SerialNumber, count, bufferSizeBytes);
        }

        public static void FreeCaptureBuffers(Camera camera)
        {
            camera.StripeBuffers.Clear();
        }
    }
}
