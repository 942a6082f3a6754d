using JalbeNix.Vision.Contracts;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// Strobe and trigger lines of a BlueFox camera.
    /// </summary>
    internal class CameraIO : ICameraIO
    {
        private readonly Camera camera;

        public CameraIO(Camera camera)
        {
            this.camera = camera;
        }
    }
}
