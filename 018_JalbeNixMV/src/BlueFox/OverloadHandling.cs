using mv.impact.acquire;
using JalbeNix.Vision.Contracts;

namespace JalbeNix.MV.BlueFox.OverloadHandling
{
    /// <summary>
    /// Decides per delivered image whether it is dropped because processing falls behind: once the
    /// buffers held by the program exceed the fill threshold (a fraction of the camera's frame
    /// memory), images are dropped until fewer than the resume count are held.
    /// </summary>
    internal abstract class OverloadHandlerBase
    {
        private bool m_dropping;

        public IOverloadHandlerSettings Settings { get; set; }

        /// <summary>
        /// True: drop this image.
        /// </summary>
        public abstract bool CheckStatusAndProcess(Camera camera, Request request, int maxNumberOfCameraBuffers);

        protected bool Check(Camera camera, int maxNumberOfCameraBuffers)
        {
            var (inUse, _) = camera.GetCameraBufferStatus();
            var fillState = maxNumberOfCameraBuffers > 0 ? (double)inUse / maxNumberOfCameraBuffers : 0;
            var threshold = Settings.MaximumCameraBufferFillStatusPercentageBeforeStopProcessingImages;
            if (!m_dropping && fillState > threshold)
                m_dropping = true;
            else if (m_dropping && inUse < Settings.MaximumNumberOfRequestsInUseBeforeStartProcessingImagesAgain)
                m_dropping = false;
            camera.SetOverloadStatistics(m_dropping, threshold, fillState);
            return m_dropping;
        }
    }

    internal class OverloadHandlerNoCheck : OverloadHandlerBase
    {
        public override bool CheckStatusAndProcess(Camera camera, Request request, int maxNumberOfCameraBuffers) => false;
    }

    internal class OverloadHandlerAlwaysActive : OverloadHandlerBase
    {
        public override bool CheckStatusAndProcess(Camera camera, Request request, int maxNumberOfCameraBuffers) =>
            Check(camera, maxNumberOfCameraBuffers);
    }

    /// <summary>
    /// Checks every CheckOverloadStatusEverySoManyStripes-th image and keeps that decision for
    /// the images in between.
    /// </summary>
    internal class OverloadHandlerActiveEverySoManyStripes : OverloadHandlerBase
    {
        private int m_count;
        private bool m_drop;

        public override bool CheckStatusAndProcess(Camera camera, Request request, int maxNumberOfCameraBuffers)
        {
            if (m_count++ % Settings.CheckOverloadStatusEverySoManyStripes == 0)
                m_drop = Check(camera, maxNumberOfCameraBuffers);
            return m_drop;
        }
    }
}
