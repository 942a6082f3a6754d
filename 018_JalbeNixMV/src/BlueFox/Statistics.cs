using JalbeNix.Vision.Contracts;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// Acquisition figures of a camera, kept up to date by its overload handler.
    /// </summary>
    internal class Statistics : IAcquisitionStatistics
    {
        private readonly Camera camera;

        public Statistics(Camera camera)
        {
            this.camera = camera;
        }

        public bool OverloadHandlerActive { get; internal set; }
        public double OverloadHandlerThreshold { get; internal set; }
        public double OverloadHandlerCameraBufferFillState { get; internal set; }
    }
}
