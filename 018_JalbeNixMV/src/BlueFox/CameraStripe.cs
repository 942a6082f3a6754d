using System;
using mv.impact.acquire;
using JalbeNix.Vision.Contracts;

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// One capture buffer: the image of the driver request last delivered into it.
    /// </summary>
    public class CameraStripe : ICameraStripe
    {
        internal Request Request { get; set; }

        public IntPtr Data { get; internal set; }

        public TimeSpan TimeStamp { get; internal set; }

        /// <summary>
        /// Hands the request back to the driver; a stripe without one is left alone.
        /// </summary>
        public void Unlock()
        {
            Request?.unlock();
            Request = null;
        }
    }
}
