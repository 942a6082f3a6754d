using System.Drawing;
using TubeContracts.Inspection.Buffers;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.DistanceMonitoring
{
    public partial class IconBasedMeasurement
    {
        /// <summary>
        /// Bilinear upsampling of the gray values of roi of a buffer (4 or 1 bytes a pixel, ring rows
        /// from TopLine) into dst: scale.Width x scale.Height target pixels a source pixel.
        /// </summary>
        public static unsafe void ProcessUpsampling(IExclusiveNativeBuffer source, Rectangle roi, Size scale, Image dst)
        {
            byte* scan0 = (byte*)source.MemoryPtr;
            long topLine = source.TopLine, rowMask = source.CircularRowsMask;
            int stride = source.Stride, bytesPerPixel = source.BytesPerPixel;
            Image.Upsample((x, y) => Image.GrayAt(scan0 + ((topLine + y) & rowMask) * stride + x * bytesPerPixel, bytesPerPixel),
                source.Width, source.Height, roi, scale, dst);
        }
    }
}
