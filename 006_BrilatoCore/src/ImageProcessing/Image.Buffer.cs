using System;
using System.Drawing;
using System.Drawing.Imaging;
using TubeContracts.Inspection.Buffers;

namespace Brilato.Core.ImageProcessing
{
    public partial class Image
    {
        /// <summary>
        /// A copy of the buffer's pixels in use (ring rows in order, from TopLine): one byte a pixel
        /// gives a gray image, four a 32bpp image. A buffer not yet processed is made opaque;
        /// a processed one keeps its alpha.
        /// </summary>
        public Image(IExclusiveNativeBuffer buffer, bool processed = false)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            Name = "fromBuffer";
            bool isGray = buffer.BytesPerPixel == 1;
            Bitmap = processed && !isGray && buffer is Native.ExclusiveNativeBuffer native
                ? native.ToBitmap(false, true)
                : buffer.ToBitmap(isGray);
        }

        /// <summary>
        /// Bilinear upsampling of the gray values of roi into dst (scale.Width x scale.Height target
        /// pixels a source pixel): target pixel (u, v) samples the source at roi.X + u / scale.Width,
        /// roi.Y + v / scale.Height.
        /// </summary>
        public unsafe void ProcessUpsampling(Rectangle roi, Size scale, Image dst)
        {
            BitmapData data = Lock();
            try
            {
                byte* scan0 = (byte*)data.Scan0;
                int stride = data.Stride;
                int bytesPerPixel = IsGray ? 1 : 4;
                Upsample((x, y) => GrayAt(scan0 + (long)y * stride + x * bytesPerPixel, bytesPerPixel), Width, Height, roi, scale, dst);
            }
            finally
            {
                Unlock(data);
            }
        }

        internal static unsafe double GrayAt(byte* p, int bytesPerPixel)
            => bytesPerPixel == 1 ? p[0] : nqConst.RGB_to_Grayscale_WeightForBlueChannel * p[0] + nqConst.RGB_to_Grayscale_WeightForGreenChannel * p[1] + nqConst.RGB_to_Grayscale_WeightForRedChannel * p[2];

        internal static unsafe void Upsample(Func<int, int, double> gray, int width, int height, Rectangle roi, Size scale, Image dst)
        {
            BitmapData target = dst.Lock();
            try
            {
                int targetBytes = dst.IsGray ? 1 : 4;
                int w = Math.Min(target.Width, roi.Width * scale.Width);
                int h = Math.Min(target.Height, roi.Height * scale.Height);
                for (int v = 0; v < h; v++)
                {
                    double sy = roi.Y + (double)v / scale.Height;
                    int y0 = Math.Min(height - 1, (int)sy), y1 = Math.Min(height - 1, y0 + 1);
                    double fy = sy - (int)sy;
                    byte* row = (byte*)target.Scan0 + (long)v * target.Stride;
                    for (int u = 0; u < w; u++)
                    {
                        double sx = roi.X + (double)u / scale.Width;
                        int x0 = Math.Min(width - 1, (int)sx), x1 = Math.Min(width - 1, x0 + 1);
                        double fx = sx - (int)sx;
                        double value = (1 - fy) * ((1 - fx) * gray(x0, y0) + fx * gray(x1, y0))
                                       + fy * ((1 - fx) * gray(x0, y1) + fx * gray(x1, y1));
                        byte b = (byte)Math.Min(255, (int)(value + 0.5));
                        byte* p = row + u * targetBytes;
                        p[0] = b;
                        if (targetBytes == 4)
                        {
                            p[1] = b;
                            p[2] = b;
                            p[3] = 255;
                        }
                    }
                }
            }
            finally
            {
                dst.Unlock(target);
            }
        }
    }
}
