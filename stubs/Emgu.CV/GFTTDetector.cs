// Stand-in for Emgu CV's "good features to track" detector (see Mat.cs): Shi-Tomasi corners
// (or Harris), in managed code.
using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV.Features2D
{
    public class GFTTDetector : IDisposable
    {
        private readonly int m_maxCorners;
        private readonly double m_qualityLevel, m_minDistance, m_k;
        private readonly int m_blockSize;
        private readonly bool m_useHarris;

        public GFTTDetector(int maxCorners = 1000, double qualityLevel = 0.01, double minDistance = 1, int blockSize = 3, bool useHarrisDetector = false, double k = 0.04)
        {
            m_maxCorners = maxCorners;
            m_qualityLevel = qualityLevel;
            m_minDistance = minDistance;
            m_blockSize = blockSize;
            m_useHarris = useHarrisDetector;
            m_k = k;
        }

        /// <summary>Corner response from the gradient covariance over blockSize x blockSize; corners are local
        /// maxima above quality x the strongest response, strongest first, at least minDistance apart.</summary>
        public MKeyPoint[] Detect(Mat image, Mat mask = null)
        {
            int w = image.Width, h = image.Height;
            var gx = new Mat();
            var gy = new Mat();
            CvInvoke.Sobel(image, gx, DepthType.Cv32F, 1, 0, 3, 1.0 / (4 * 255 * m_blockSize));
            CvInvoke.Sobel(image, gy, DepthType.Cv32F, 0, 1, 3, 1.0 / (4 * 255 * m_blockSize));
            var resp = new double[h, w];
            int r = m_blockSize / 2;
            double maxResp = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double a = 0, b = 0, c = 0;
                    // The block sum is clipped at the image edges, so border pixels add up fewer
                    // gradient products. OpenCV's box filter instead reflects the gradients past
                    // the edge (Reflect101).
                    for (int j = Math.Max(0, y - r); j <= Math.Min(h - 1, y - r + m_blockSize - 1); j++)
                        for (int i = Math.Max(0, x - r); i <= Math.Min(w - 1, x - r + m_blockSize - 1); i++)
                        {
                            double dx = gx.Get(j, i, 0), dy = gy.Get(j, i, 0);
                            a += dx * dx; b += dx * dy; c += dy * dy;
                        }
                    double v = m_useHarris
                        ? a * c - b * b - m_k * (a + c) * (a + c)
                        : (a + c) / 2 - Math.Sqrt((a - c) * (a - c) / 4 + b * b);
                    resp[y, x] = v;
                    maxResp = Math.Max(maxResp, v);
                }
            gx.Dispose();
            gy.Dispose();

            var candidates = new List<MKeyPoint>();
            double threshold = maxResp * m_qualityLevel;
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    double v = resp[y, x];
                    if (v <= threshold || v <= 0 || (mask != null && mask.Get(y, x, 0) == 0))
                        continue;
                    bool isMax = true;
                    for (int j = -1; j <= 1 && isMax; j++)
                        for (int i = -1; i <= 1; i++)
                            if (resp[y + j, x + i] > v) { isMax = false; break; }
                    if (isMax)
                        candidates.Add(new MKeyPoint { Point = new PointF(x, y), Size = m_blockSize, Response = (float)v });
                }
            candidates.Sort((p, q) => q.Response.CompareTo(p.Response));

            var corners = new List<MKeyPoint>();
            double minDist2 = m_minDistance * m_minDistance;
            foreach (var p in candidates)
            {
                if (m_maxCorners > 0 && corners.Count >= m_maxCorners)
                    break;
                bool free = true;
                foreach (var q in corners)
                {
                    double dx = p.Point.X - q.Point.X, dy = p.Point.Y - q.Point.Y;
                    if (dx * dx + dy * dy < minDist2) { free = false; break; }
                }
                if (free)
                    corners.Add(p);
            }
            return corners.ToArray();
        }

        /// <summary>
        /// This body is empty because the stub holds no native detector. In Emgu CV, Dispose
        /// releases the underlying OpenCV object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
