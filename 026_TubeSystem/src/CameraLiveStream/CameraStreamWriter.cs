namespace TubeSystem.CameraLiveStream
{
    /// <summary>
    /// The one raw stream writer of the stripe cameras: the camera thread records each frame into
    /// it while recording is on.
    /// </summary>
    public static class CameraStreamWriter
    {
        public static nqCameraStreamWriter Instance { get; } = new nqCameraStreamWriter();
    }
}
