// Stand-in for Emgu CV's CvInvoke (see Mat.cs): the OpenCV operations the inspections call,
// written in managed code. Borders are handled within the given matrix (Reflect101).
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        private static int Reflect101(int i, int n)
        {
            if (n == 1) return 0;
            while (i < 0 || i >= n)
                i = i < 0 ? -i : 2 * n - 2 - i;
            return i;
        }

        /// <summary>
        /// Any conversion code other than Bgra2Gray is handled as gray to BGRA, giving four
        /// channels that copy channel 0 with alpha 255; OpenCV performs the conversion actually
        /// requested. dstCn is ignored here.
        /// </summary>
        public static void CvtColor(Mat src, Mat dst, ColorConversion code, int dstCn = 0)
        {
            if (code == ColorConversion.Bgra2Gray)
            {
                var tmp = src == dst ? new Mat() : dst;
                tmp.Create(src.Height, src.Width, src.Depth, 1);
                for (int y = 0; y < src.Height; y++)
                    for (int x = 0; x < src.Width; x++)
                        tmp.Set(y, x, 0, 0.114 * src.Get(y, x, 0) + 0.587 * src.Get(y, x, 1) + 0.299 * src.Get(y, x, 2));
                if (tmp != dst) { tmp.CopyTo(dst); tmp.Dispose(); }
            }
            else
            {
                dst.Create(src.Height, src.Width, src.Depth, 4);
                for (int y = 0; y < src.Height; y++)
                    for (int x = 0; x < src.Width; x++)
                    {
                        double v = src.Get(y, x, 0);
                        dst.Set(y, x, 0, v); dst.Set(y, x, 1, v); dst.Set(y, x, 2, v); dst.Set(y, x, 3, 255);
                    }
            }
        }

        /// <summary>The positions (x, y) of all non-zero pixels of a one-channel matrix, row by row.</summary>
        public static void FindNonZero(Mat src, VectorOfPoint idx)
        {
            idx.Items.Clear();
            for (int y = 0; y < src.Height; y++)
                for (int x = 0; x < src.Width; x++)
                    if (src.Get(y, x, 0) != 0)
                        idx.Items.Add(new Point(x, y));
        }

        /// <summary>A rectangular element of ones; the anchor is the centre.</summary>
        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor)
        {
            // Shape and anchor are ignored, so every element is a rectangle of ones; OpenCV builds
            // an ellipse or a cross for those shapes.
            var m = new Mat(ksize.Height, ksize.Width, DepthType.Cv8U, 1);
            m.SetTo(new MCvScalar(1));
            return m;
        }

        /// <summary>
        /// Anchor, border type and border value are ignored. Only the element's size counts, not
        /// its values, whereas OpenCV uses only the element's non-zero cells. Pixels outside the
        /// image are skipped.
        /// </summary>
        public static void Erode(Mat src, Mat dst, Mat element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
            => Morph(src, dst, element, iterations, false);

        public static void Dilate(Mat src, Mat dst, Mat element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
            => Morph(src, dst, element, iterations, true);

        /// <summary>Minimum (erode) or maximum (dilate) over the rectangle of the element, rows then columns.</summary>
        private static void Morph(Mat src, Mat dst, Mat element, int iterations, bool max)
        {
            int w = src.Width, h = src.Height, cn = src.NumberOfChannels;
            int rx = element.Width / 2, ry = element.Height / 2;
            var a = new double[h, w, cn];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                        a[y, x, c] = src.Get(y, x, c);
            var b = new double[h, w, cn];
            // An iteration count of 0 still runs one pass here; OpenCV copies the source unchanged
            // for 0 iterations.
            for (int it = 0; it < Math.Max(1, iterations); it++)
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < cn; c++)
                        {
                            double v = a[y, x, c];
                            for (int k = Math.Max(0, x - rx); k <= Math.Min(w - 1, x - rx + element.Width - 1); k++)
                                v = max ? Math.Max(v, a[y, k, c]) : Math.Min(v, a[y, k, c]);
                            b[y, x, c] = v;
                        }
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        for (int c = 0; c < cn; c++)
                        {
                            double v = b[y, x, c];
                            for (int k = Math.Max(0, y - ry); k <= Math.Min(h - 1, y - ry + element.Height - 1); k++)
                                v = max ? Math.Max(v, b[k, x, c]) : Math.Min(v, b[k, x, c]);
                            a[y, x, c] = v;
                        }
            }
            dst.Create(h, w, src.Depth, cn);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                        dst.Set(y, x, c, a[y, x, c]);
        }

        public static void MorphologyEx(Mat src, Mat dst, MorphOp operation, Mat kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            using (var t = new Mat())
            using (var r = new Mat())
            {
                bool open = operation == MorphOp.Open || operation == MorphOp.Tophat;
                Morph(src, t, kernel, iterations, !open);
                Morph(t, r, kernel, iterations, open);
                // Every operation other than Open, Close and Tophat is computed as a black hat
                // (closing minus source). OpenCV also offers Gradient, Erode, Dilate and others.
                if (operation == MorphOp.Open || operation == MorphOp.Close)
                    r.CopyTo(dst);
                else if (operation == MorphOp.Tophat)
                    Arith(src, r, dst, (p, q) => p - q);
                else
                    Arith(r, src, dst, (p, q) => p - q);
            }
        }

        /// <summary>Element-wise a op b into dst (saturated to the depth of a).</summary>
        private static void Arith(Mat a, Mat b, Mat dst, Func<double, double, double> op, DepthType depth = DepthType.Default)
        {
            int w = a.Width, h = a.Height, cn = a.NumberOfChannels;
            var r = new double[h, w, cn];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                        r[y, x, c] = op(a.Get(y, x, c), b == null ? 0 : b.Get(y, x, c));
            dst.Create(h, w, depth == DepthType.Default ? a.Depth : depth, cn);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                        dst.Set(y, x, c, r[y, x, c]);
        }

        public static void AbsDiff(Mat src1, Mat src2, Mat dst) => Arith(src1, src2, dst, (p, q) => Math.Abs(p - q));

        /// <summary>
        /// The mask is ignored, so every pixel is combined. OpenCV leaves pixels outside the mask
        /// unchanged.
        /// </summary>
        public static void BitwiseAnd(Mat src1, Mat src2, Mat dst, Mat mask = null)
            => Arith(src1, src2, dst, (p, q) => (int)p & (int)q);

        public static void AddWeighted(Mat src1, double alpha, Mat src2, double beta, double gamma, Mat dst, DepthType dtype = DepthType.Default)
            => Arith(src1, src2, dst, (p, q) => p * alpha + q * beta + gamma, dtype);

        public static void ConvertScaleAbs(Mat src, Mat dst, double scale, double shift)
            => Arith(src, null, dst, (p, q) => Math.Abs(p * scale + shift), DepthType.Cv8U);

        /// <summary>3x3 Sobel (or 1x3 smoothing-free first derivative for ksize 1) of order dx/dy.</summary>
        public static void Sobel(Mat src, Mat dst, DepthType ddepth, int xorder, int yorder, int kSize = 3, double scale = 1, double delta = 0, BorderType borderType = BorderType.Default)
        {
            // The kernel size, the border type and the order's size are ignored: this is always a
            // 3x3 first derivative. Any xorder above 0 takes the x derivative alone, so xorder 1
            // with yorder 1 gives no mixed derivative as OpenCV does.
            int w = src.Width, h = src.Height, cn = src.NumberOfChannels;
            var r = new double[h, w, cn];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                    {
                        double s = 0;
                        for (int j = -1; j <= 1; j++)
                            for (int i = -1; i <= 1; i++)
                            {
                                // derivative along one axis, [1 2 1] smoothing along the other
                                double wgt = xorder > 0 ? i * (j == 0 ? 2 : 1) : j * (i == 0 ? 2 : 1);
                                if (wgt != 0)
                                    s += wgt * src.Get(Reflect101(y + j, h), Reflect101(x + i, w), c);
                            }
                        r[y, x, c] = s * scale + delta;
                    }
            dst.Create(h, w, ddepth == DepthType.Default ? src.Depth : ddepth, cn);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                        dst.Set(y, x, c, r[y, x, c]);
        }

        /// <summary>Fixed or (with Otsu) histogram-chosen threshold of an 8-bit image; returns the threshold used.</summary>
        public static double Threshold(Mat src, Mat dst, double threshold, double maxValue, ThresholdType thresholdType)
        {
            if ((thresholdType & ThresholdType.Otsu) != 0)
            {
                var hist = new double[256];
                for (int y = 0; y < src.Height; y++)
                    for (int x = 0; x < src.Width; x++)
                        hist[(int)src.Get(y, x, 0)]++;
                double total = src.Width * src.Height, sum = 0;
                for (int i = 0; i < 256; i++) sum += i * hist[i];
                double w0 = 0, sum0 = 0, best = -1;
                for (int t = 0; t < 256; t++)
                {
                    w0 += hist[t];
                    sum0 += t * hist[t];
                    double w1 = total - w0;
                    if (w0 == 0 || w1 == 0) continue;
                    double m0 = sum0 / w0, m1 = (sum - sum0) / w1;
                    double between = w0 * w1 * (m0 - m1) * (m0 - m1);
                    if (between > best) { best = between; threshold = t; }
                }
            }
            // Only the BinaryInv bit is tested, so Trunc, ToZero and ToZeroInv still give a binary
            // (or inverted binary) image of maxValue and 0, unlike OpenCV.
            bool inv = (thresholdType & ThresholdType.BinaryInv) != 0;
            Arith(src, null, dst, (p, q) => (p > threshold) != inv ? maxValue : 0);
            return threshold;
        }

        /// <summary>Sum (or average, max, min) of each column into one row. As in OpenCV, the result
        /// has the depth dtype (Default: the source's), which an int vector takes only as Cv32S.</summary>
        public static void Reduce(Mat src, VectorOfInt dst, ReduceDimension dim, ReduceType type, DepthType dtype = DepthType.Default)
        {
            if ((dtype == DepthType.Default ? src.Depth : dtype) != DepthType.Cv32S)
                throw new ArgumentException("Reduce into an int vector needs the depth Cv32S", nameof(dtype));
            dst.Items.Clear();
            // dim is ignored, and columns are always reduced into one row. In OpenCV, reducing
            // along the other dimension gives one value per row.
            for (int x = 0; x < src.Width; x++)
            {
                double v = type == ReduceType.ReduceMin ? double.MaxValue : type == ReduceType.ReduceMax ? double.MinValue : 0;
                for (int y = 0; y < src.Height; y++)
                {
                    double p = src.Get(y, x, 0);
                    v = type == ReduceType.ReduceMin ? Math.Min(v, p) : type == ReduceType.ReduceMax ? Math.Max(v, p) : v + p;
                }
                dst.Items.Add((int)(type == ReduceType.ReduceAvg ? v / src.Height : v));
            }
        }

        /// <summary>Separable Gaussian blur; a sigma of 0 follows from the kernel size.</summary>
        public static void GaussianBlur(Mat src, Mat dst, Size ksize, double sigmaX, double sigmaY = 0, BorderType borderType = BorderType.Default)
        {
            // A kernel size of 0 gives an empty kernel here, so every pixel becomes 0. OpenCV
            // instead derives the size from sigma. The border type is ignored, and Reflect101 is
            // always used.
            double[] kx = Gauss(ksize.Width, sigmaX), ky = Gauss(ksize.Height, sigmaY > 0 ? sigmaY : sigmaX);
            int w = src.Width, h = src.Height, cn = src.NumberOfChannels;
            var t = new double[h, w, cn];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                    {
                        double s = 0;
                        for (int k = 0; k < kx.Length; k++)
                            s += kx[k] * src.Get(y, Reflect101(x + k - kx.Length / 2, w), c);
                        t[y, x, c] = s;
                    }
            dst.Create(h, w, src.Depth, cn);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    for (int c = 0; c < cn; c++)
                    {
                        double s = 0;
                        for (int k = 0; k < ky.Length; k++)
                            s += ky[k] * t[Reflect101(y + k - ky.Length / 2, h), x, c];
                        dst.Set(y, x, c, s);
                    }
        }

        private static double[] Gauss(int n, double sigma)
        {
            if (sigma <= 0)
                sigma = 0.3 * ((n - 1) * 0.5 - 1) + 0.8;
            var k = new double[n];
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += k[i] = Math.Exp(-(i - (n - 1) / 2.0) * (i - (n - 1) / 2.0) / (2 * sigma * sigma));
            for (int i = 0; i < n; i++)
                k[i] /= sum;
            return k;
        }

        /// <summary>The 3x3 homography (64-bit float) that maps the four source points onto the four destination points.</summary>
        public static Mat GetPerspectiveTransform(PointF[] src, PointF[] dst)
        {
            var a = new double[8, 9];
            for (int i = 0; i < 4; i++)
            {
                double x = src[i].X, y = src[i].Y, u = dst[i].X, v = dst[i].Y;
                double[] r1 = { x, y, 1, 0, 0, 0, -x * u, -y * u, u };
                double[] r2 = { 0, 0, 0, x, y, 1, -x * v, -y * v, v };
                for (int k = 0; k < 9; k++) { a[i, k] = r1[k]; a[i + 4, k] = r2[k]; }
            }
            var h = Solve(a, 8);
            var m = new Mat(3, 3, DepthType.Cv64F, 1);
            for (int i = 0; i < 9; i++)
                m.Set(i / 3, i % 3, 0, i < 8 ? h[i] : 1);
            return m;
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting of an n x (n+1) system.</summary>
        private static double[] Solve(double[,] a, int n)
        {
            for (int c = 0; c < n; c++)
            {
                int p = c;
                for (int r = c + 1; r < n; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                for (int k = 0; k <= n; k++) { double t = a[c, k]; a[c, k] = a[p, k]; a[p, k] = t; }
                for (int r = 0; r < n; r++)
                {
                    if (r == c || a[c, c] == 0) continue;
                    double f = a[r, c] / a[c, c];
                    for (int k = c; k <= n; k++) a[r, k] -= f * a[c, k];
                }
            }
            var x = new double[n];
            for (int i = 0; i < n; i++)
                x[i] = a[i, n] / a[i, i];
            return x;
        }

        /// <summary>dst(x, y) = src(M^-1 (x, y)), bilinear; pixels that map outside src become 0.</summary>
        public static void WarpPerspective(Mat src, Mat dst, Mat mapMatrix, Size dsize)
        {
            var a = new double[3, 4];
            var inv = new double[9];
            for (int col = 0; col < 3; col++)
            {
                // invert the 3x3 matrix column by column
                var s = new double[3, 4];
                for (int r = 0; r < 3; r++)
                {
                    for (int k = 0; k < 3; k++) s[r, k] = mapMatrix.Get(r, k, 0);
                    s[r, 3] = r == col ? 1 : 0;
                }
                var x = Solve(s, 3);
                for (int r = 0; r < 3; r++) inv[r * 3 + col] = x[r];
            }
            int cn = src.NumberOfChannels;
            var res = new double[dsize.Height, dsize.Width, cn];
            for (int y = 0; y < dsize.Height; y++)
                for (int x = 0; x < dsize.Width; x++)
                {
                    double wz = inv[6] * x + inv[7] * y + inv[8];
                    double sx = (inv[0] * x + inv[1] * y + inv[2]) / wz, sy = (inv[3] * x + inv[4] * y + inv[5]) / wz;
                    int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                    double fx = sx - x0, fy = sy - y0;
                    for (int c = 0; c < cn; c++)
                    {
                        double v = 0;
                        for (int j = 0; j < 2; j++)
                            for (int i = 0; i < 2; i++)
                            {
                                int px = x0 + i, py = y0 + j;
                                if (px >= 0 && py >= 0 && px < src.Width && py < src.Height)
                                    v += (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fy : fy) * src.Get(py, px, c);
                            }
                        res[y, x, c] = v;
                    }
                }
            dst.Create(dsize.Height, dsize.Width, src.Depth, cn);
            for (int y = 0; y < dsize.Height; y++)
                for (int x = 0; x < dsize.Width; x++)
                    for (int c = 0; c < cn; c++)
                        dst.Set(y, x, c, res[y, x, c]);
        }

        private static void Plot(Mat img, int x, int y, MCvScalar color, int thickness)
        {
            int r = Math.Max(0, (thickness - 1) / 2), r2 = thickness / 2;
            for (int j = y - r; j <= y + r2; j++)
                for (int i = x - r; i <= x + r2; i++)
                    if (i >= 0 && j >= 0 && i < img.Width && j < img.Height)
                        for (int c = 0; c < img.NumberOfChannels; c++)
                            img.Set(j, i, c, color[c]);
        }

        /// <summary>Bresenham line, each point drawn as a square of the thickness.</summary>
        public static void Line(Mat img, Point pt1, Point pt2, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected, int shift = 0)
        {
            // lineType and shift are ignored. Each point is a square of the thickness, while
            // OpenCV draws thick lines with round ends.
            int dx = Math.Abs(pt2.X - pt1.X), dy = -Math.Abs(pt2.Y - pt1.Y);
            int sx = pt1.X < pt2.X ? 1 : -1, sy = pt1.Y < pt2.Y ? 1 : -1, err = dx + dy;
            for (int x = pt1.X, y = pt1.Y; ; )
            {
                Plot(img, x, y, color, thickness);
                if (x == pt2.X && y == pt2.Y) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x += sx; }
                if (e2 <= dx) { err += dx; y += sy; }
            }
        }

        /// <summary>Rectangle outline; a negative thickness fills it.</summary>
        public static void Rectangle(Mat img, Rectangle rect, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected, int shift = 0)
        {
            // lineType and shift are ignored here, as in Line.
            if (thickness < 0)
            {
                for (int y = rect.Top; y < rect.Bottom; y++)
                    Line(img, new Point(rect.Left, y), new Point(rect.Right - 1, y), color, 1);
                return;
            }
            Point a = rect.Location, b = new Point(rect.Right - 1, rect.Top), c = new Point(rect.Right - 1, rect.Bottom - 1), d = new Point(rect.Left, rect.Bottom - 1);
            Line(img, a, b, color, thickness);
            Line(img, b, c, color, thickness);
            Line(img, c, d, color, thickness);
            Line(img, d, a, color, thickness);
        }

        /// <summary>Circle outline; a negative thickness fills it.</summary>
        public static void Circle(Mat img, Point center, int radius, MCvScalar color, int thickness = 1, LineType lineType = LineType.EightConnected, int shift = 0)
        {
            // lineType and shift are ignored. For an outline, points within half the thickness of
            // the radius are set one pixel at a time.
            double half = Math.Max(0.5, thickness / 2.0);
            for (int y = center.Y - radius - thickness; y <= center.Y + radius + thickness; y++)
                for (int x = center.X - radius - thickness; x <= center.X + radius + thickness; x++)
                {
                    double d = Math.Sqrt((x - center.X) * (x - center.X) + (y - center.Y) * (y - center.Y));
                    if (thickness < 0 ? d <= radius : Math.Abs(d - radius) <= half)
                        Plot(img, x, y, color, 1);
                }
        }
    }
}
