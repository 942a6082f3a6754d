using System;
using System.Drawing;

namespace ImagingCore.Contracts
{
    /// <summary>
    /// Finds where a pattern of a reference image lies in a live image: the shift within the
    /// search radius that matches best, and the match quality (1 = equal, 0 = as far apart as can be).
    /// Live rows are addressed as (topLine + y) &amp; rowMask, so a live ring buffer can be searched.
    /// </summary>
    public interface IRegistration : IDisposable
    {
        /// <summary>Copies the pattern out of the reference image; with easyClimbDown the search runs coarse first, then refines.</summary>
        void InitDownSampling(IntPtr scan0, int stride, Size imageSize, Rectangle pattern, Size searchSize, bool isGray, bool easyClimbDown);

        /// <summary>Searches the initialised pattern around <paramref name="pattern"/> of the live image.</summary>
        void Process(IntPtr scan0, int stride, Size imageSize, Rectangle pattern, Size searchSize, long topLine, long rowMask, bool isGray, out Point shift, out double quality);

        /// <summary>Searches <paramref name="roi"/> of a reference image in a live image of the same size (4 bytes a pixel).</summary>
        void Process(IntPtr reference, IntPtr live, Size imageSize, Rectangle roi, Size searchSize, long topLine, long rowMask, out Point shift, out double quality);

        /// <summary>Searches <paramref name="referenceRect"/> of an 8-bit reference in an 8-bit live image, placed at <paramref name="offset"/>.</summary>
        void ProcessGray8(IntPtr referenceScan0, int referenceStride, Size referenceSize, Rectangle referenceRect,
            IntPtr liveScan0, int liveStride, Size liveSize, Point offset, Size searchSize, long topLine, long rowMask, out Point shift, out double quality);
    }
}
