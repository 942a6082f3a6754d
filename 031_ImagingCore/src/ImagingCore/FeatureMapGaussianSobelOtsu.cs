using System;
using System.Drawing;

namespace ImagingCore
{
    /// <summary>
    /// Edge (feature) map of a BGRA image: gray, 3x3 Gaussian, Sobel magnitude (|gx| + |gy|,
    /// scaled to 0..255), Otsu threshold of the magnitudes plus the bias; edge pixels get the
    /// foreground value, the rest the background, then the edges are widened by the dilation
    /// kernel and by the edge extension radius. The maps have the source's stride: a byte plane
    /// and a 4-byte map (the value in every byte). Source rows: (topLine + y) &amp; rowMask.
    /// </summary>
    public unsafe class FeatureMapGaussianSobelOtsu : IDisposable
    {
        private readonly float m_ThresholdBias;
        private readonly byte m_Foreground, m_Background;
        private readonly Size m_Dilation, m_Extension;

        public FeatureMapGaussianSobelOtsu(int maxWidth, int maxHeight, float thresholdBias, byte foreground, byte background, Size edgeDilationKernel, Size edgeExtensionRadius)
        {
            m_ThresholdBias = thresholdBias;
            m_Foreground = foreground;
            m_Background = background;
            m_Dilation = edgeDilationKernel;
            m_Extension = edgeExtensionRadius;
        }

        /// <param name="offset">Where the region is read in the source, relative to the map.</param>
        /// <param name="combineInto">If given: the byte map goes to <paramref name="edgeByte"/> and is and-ed into this byte plane (an edge in either stays an edge).</param>
        public void Process(void* source, int stride, Size size, Rectangle roi, Point offset, long topLine, long rowMask, void* edgeByte, void* edgeDWord, void* combineInto)
        {
            roi.Intersect(new Rectangle(Point.Empty, size));
            int w = roi.Width, h = roi.Height;
            if (w <= 0 || h <= 0)
                return;
            var gray = new float[w * h];
            for (int y = 0; y < h; y++)
            {
                byte* row = (byte*)source + ((topLine + roi.Y + offset.Y + y) & rowMask) * stride;
                for (int x = 0; x < w; x++)
                {
                    int sx = Math.Max(0, Math.Min(size.Width - 1, roi.X + offset.X + x));
                    byte* p = row + sx * 4;
                    gray[y * w + x] = 0.114f * p[0] + 0.587f * p[1] + 0.299f * p[2];
                }
            }
            float At(float[] a, int x, int y) => a[Math.Max(0, Math.Min(h - 1, y)) * w + Math.Max(0, Math.Min(w - 1, x))];
            var smooth = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    smooth[y * w + x] = (4 * At(gray, x, y) + 2 * (At(gray, x - 1, y) + At(gray, x + 1, y) + At(gray, x, y - 1) + At(gray, x, y + 1))
                        + At(gray, x - 1, y - 1) + At(gray, x + 1, y - 1) + At(gray, x - 1, y + 1) + At(gray, x + 1, y + 1)) / 16;
            var magnitude = new byte[w * h];
            var histogram = new int[256];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float gx = At(smooth, x + 1, y - 1) + 2 * At(smooth, x + 1, y) + At(smooth, x + 1, y + 1) - At(smooth, x - 1, y - 1) - 2 * At(smooth, x - 1, y) - At(smooth, x - 1, y + 1);
                    float gy = At(smooth, x - 1, y + 1) + 2 * At(smooth, x, y + 1) + At(smooth, x + 1, y + 1) - At(smooth, x - 1, y - 1) - 2 * At(smooth, x, y - 1) - At(smooth, x + 1, y - 1);
                    byte m = (byte)Math.Min(255, (Math.Abs(gx) + Math.Abs(gy)) / 8);
                    magnitude[y * w + x] = m;
                    histogram[m]++;
                }
            float threshold = Otsu(histogram, w * h) + m_ThresholdBias;
            var edge = new bool[w * h];
            for (int i = 0; i < w * h; i++)
                edge[i] = magnitude[i] > threshold;
            edge = Widen(Widen(edge, w, h, m_Dilation.Width / 2, m_Dilation.Height / 2), w, h, m_Extension.Width, m_Extension.Height);
            for (int y = 0; y < h; y++)
            {
                byte* b = (byte*)edgeByte + (long)(roi.Y + y) * stride + roi.X;
                uint* d = edgeDWord != null && combineInto == null ? (uint*)((byte*)edgeDWord + (long)(roi.Y + y) * stride) + roi.X : null;
                byte* c = combineInto != null ? (byte*)combineInto + (long)(roi.Y + y) * stride + roi.X : null;
                for (int x = 0; x < w; x++)
                {
                    byte v = edge[y * w + x] ? m_Foreground : m_Background;
                    b[x] = v;
                    if (d != null)
                        d[x] = v * 0x01010101u;
                    if (c != null)
                        c[x] &= v;
                }
            }
        }

        private static bool[] Widen(bool[] edge, int w, int h, int rx, int ry)
        {
            if (rx <= 0 && ry <= 0)
                return edge;
            var wide = new bool[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (edge[y * w + x])
                        for (int yy = Math.Max(0, y - ry); yy <= Math.Min(h - 1, y + ry); yy++)
                            for (int xx = Math.Max(0, x - rx); xx <= Math.Min(w - 1, x + rx); xx++)
                                wide[yy * w + xx] = true;
            return wide;
        }

        /// <summary>The threshold that maximises the between-class variance.</summary>
        private static int Otsu(int[] histogram, int total)
        {
            double sum = 0;
            for (int i = 0; i < 256; i++)
                sum += i * (double)histogram[i];
            double sumBelow = 0, best = -1;
            int below = 0, threshold = 0;
            for (int t = 0; t < 256; t++)
            {
                below += histogram[t];
                if (below == 0)
                    continue;
                int above = total - below;
                if (above == 0)
                    break;
                sumBelow += t * (double)histogram[t];
                double meanBelow = sumBelow / below, meanAbove = (sum - sumBelow) / above;
                double between = (double)below * above * (meanBelow - meanAbove) * (meanBelow - meanAbove);
                if (between > best)
                {
                    best = between;
                    threshold = t;
                }
            }
            return threshold;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Upsampling of byte planes.</summary>
    public unsafe class Upsampling
    {
        /// <summary>Nearest neighbour: each pixel of <paramref name="sourceRect"/> becomes a scale.Width x scale.Height block.</summary>
        public void Gray2GrayNN_cpu(IntPtr source, int sourceStride, Rectangle sourceRect, IntPtr target, int targetStride, Size scale)
        {
            for (int y = 0; y < sourceRect.Height * scale.Height; y++)
            {
                byte* s = (byte*)source + (long)(sourceRect.Y + y / scale.Height) * sourceStride + sourceRect.X;
                byte* d = (byte*)target + (long)y * targetStride;
                for (int x = 0; x < sourceRect.Width * scale.Width; x++)
                    d[x] = s[x / scale.Width];
            }
        }
    }
}
