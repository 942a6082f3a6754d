/*
 * Finds the shift that best aligns a reference block with a live image by summing a per-channel
 * distance, given by the subclass, over each candidate offset within a search radius.
 * InitDownSampling copies the pattern rectangle into a managed array, and the first Process
 * overload requires it to have run; the other two overloads read the reference straight from the
 * caller's memory. All three end in Search, which scans the shifts and calls Compare for each,
 * passing the best sum so far so Compare can stop early. Rows are read through Image, which
 * applies a top line and a row mask so ring buffers work. Quality scales the best sum against the
 * largest possible sum into 0..1.
 */
using System;
using System.Drawing;
using ImagingCore.Contracts;

namespace ImagingCore
{
    /// <summary>Shift search of a pattern by a pixel distance; the subclasses give the distance.</summary>
    public abstract unsafe class RegistrationBase : IRegistration
    {
        /// <summary>
        /// Pattern pixels packed row by row, m_PatternStride bytes a row with no padding; null
        /// until InitDownSampling and again after Dispose.
        /// </summary>
        private byte[] m_Pattern;
        private int m_PatternStride;
        private bool m_EasyClimbDown;

        /// <summary>Distance of two channel values.</summary>
        protected abstract long Distance(int a, int b);

        /// <summary>Largest distance of one channel value pair.</summary>
        protected abstract long MaxDistance { get; }

        public void InitDownSampling(IntPtr scan0, int stride, Size imageSize, Rectangle pattern, Size searchSize, bool isGray, bool easyClimbDown)
        {
            int bpp = isGray ? 1 : 4;
            // Clips the pattern to the image so the copy stays inside it; a pattern wholly outside
            // becomes empty and gives an empty array.
            pattern.Intersect(new Rectangle(Point.Empty, imageSize));
            m_PatternStride = pattern.Width * bpp;
            m_Pattern = new byte[m_PatternStride * pattern.Height];
            for (int y = 0; y < pattern.Height; y++)
                for (int x = 0; x < m_PatternStride; x++)
                    m_Pattern[y * m_PatternStride + x] = ((byte*)scan0 + (long)(pattern.Y + y) * stride + pattern.X * bpp)[x];
            m_EasyClimbDown = easyClimbDown;
        }

        public void Process(IntPtr scan0, int stride, Size imageSize, Rectangle pattern, Size searchSize, long topLine, long rowMask, bool isGray, out Point shift, out double quality)
        {
            if (m_Pattern == null)
                throw new InvalidOperationException("InitDownSampling first");
            int bpp = isGray ? 1 : 4;
            fixed (byte* p = m_Pattern)
            {
                var reference = new Image(p, m_PatternStride, 0, -1);
                var live = new Image((byte*)scan0, stride, topLine, rowMask);
                // Height comes from the array length; Math.Max avoids dividing by zero for an
                // empty pattern. The reference starts at Point.Empty because the array begins at
                // the pattern's corner.
                var size = new Size(m_PatternStride / bpp, m_Pattern.Length / Math.Max(1, m_PatternStride));
                Search(reference, Point.Empty, live, pattern.Location, size, imageSize, bpp, searchSize, m_EasyClimbDown, out shift, out quality);
            }
        }

        public void Process(IntPtr reference, IntPtr live, Size imageSize, Rectangle roi, Size searchSize, long topLine, long rowMask, out Point shift, out double quality)
        {
            roi.Intersect(new Rectangle(Point.Empty, imageSize));
            // Both images are read as packed rows of imageSize.Width four-byte pixels, and the ROI
            // is compared at the same place in each, so the shift is relative to it.
            Search(new Image((byte*)reference, imageSize.Width * 4, 0, -1), roi.Location, new Image((byte*)live, imageSize.Width * 4, topLine, rowMask),
                roi.Location, roi.Size, imageSize, 4, searchSize, false, out shift, out quality);
        }

        public void ProcessGray8(IntPtr referenceScan0, int referenceStride, Size referenceSize, Rectangle referenceRect,
            IntPtr liveScan0, int liveStride, Size liveSize, Point offset, Size searchSize, long topLine, long rowMask, out Point shift, out double quality)
        {
            referenceRect.Intersect(new Rectangle(Point.Empty, referenceSize));
            // The live block starts at the reference rectangle moved by offset; the returned shift
            // is relative to that position.
            var at = new Point(referenceRect.X + offset.X, referenceRect.Y + offset.Y);
            Search(new Image((byte*)referenceScan0, referenceStride, 0, -1), referenceRect.Location, new Image((byte*)liveScan0, liveStride, topLine, rowMask),
                at, referenceRect.Size, liveSize, 1, searchSize, false, out shift, out quality);
        }

        private struct Image
        {
            public readonly byte* Scan0;
            public readonly int Stride;
            public readonly long TopLine, RowMask;

            public Image(byte* scan0, int stride, long topLine, long rowMask)
            {
                Scan0 = scan0;
                Stride = stride;
                TopLine = topLine;
                RowMask = rowMask;
            }

            /// <summary>
            /// Example: TopLine 5 and RowMask 7 (an 8-row ring) map y 4 to row (9 &amp; 7) = 1.
            /// </summary>
            public byte* Row(long y) => Scan0 + ((TopLine + y) & RowMask) * Stride;
        }

        /// <summary>
        /// Compares the reference block at refAt with the live block at liveAt + shift for every
        /// shift in the radius that keeps the block inside the live image; coarse first (every
        /// second shift, then the neighbours of the best) when climbing down.
        /// </summary>
        private void Search(Image reference, Point refAt, Image live, Point liveAt, Size block, Size liveSize, int bpp, Size radius, bool climb,
            out Point shift, out double quality)
        {
            // long.MaxValue means no candidate yet; if every shift is rejected it stays, quality
            // becomes 0 and shift stays (0, 0).
            long best = long.MaxValue;
            var bestShift = Point.Empty;
            int step = climb ? 2 : 1;
            // With climb, pass 0 tries every second shift from -radius; pass 1 tries the 3x3
            // neighbours of the best at step 1. Example: radius 3 gives -3, -1, 1, 3 per axis; a
            // best of (1, -1) then gives 0..2 by -2..0.
            for (int pass = 0; pass < (climb ? 2 : 1); pass++)
            {
                int x0 = -radius.Width, x1 = radius.Width, y0 = -radius.Height, y1 = radius.Height;
                if (pass == 1)
                {
                    step = 1;
                    x0 = bestShift.X - 1; x1 = bestShift.X + 1; y0 = bestShift.Y - 1; y1 = bestShift.Y + 1;
                }
                for (int dy = y0; dy <= y1; dy += step)
                    for (int dx = x0; dx <= x1; dx += step)
                    {
                        int lx = liveAt.X + dx, ly = liveAt.Y + dy;
                        // Skips shifts that put the live block outside the live image, and
                        // neighbours in pass 1 that lie beyond the radius.
                        if (lx < 0 || ly < 0 || lx + block.Width > liveSize.Width || ly + block.Height > liveSize.Height
                            || Math.Abs(dx) > radius.Width || Math.Abs(dy) > radius.Height)
                            continue;
                        // A sum cut short in Compare already exceeds best, so it is never chosen.
                        long sum = Compare(reference, refAt, live, new Point(lx, ly), block, bpp, best);
                        // Ties go to the shift with the smaller city-block length, so among equal
                        // matches the one nearest zero wins.
                        if (sum < best || (sum == best && Math.Abs(dx) + Math.Abs(dy) < Math.Abs(bestShift.X) + Math.Abs(bestShift.Y)))
                        {
                            best = sum;
                            bestShift = new Point(dx, dy);
                        }
                    }
            }
            shift = bestShift;
            int channels = bpp == 1 ? 1 : 3;
            double worst = (double)MaxDistance * block.Width * block.Height * channels;
            // Example: SAD on a 10x10 gray block with best 2550 gives worst 25500 and quality 0.9.
            quality = best == long.MaxValue || worst <= 0 ? 0 : 1 - best / worst;
        }

        private long Compare(Image reference, Point refAt, Image live, Point liveAt, Size block, int bpp, long stopAbove)
        {
            long sum = 0;
            int channels = bpp == 1 ? 1 : 3;
            // The early stop is checked once per row, so the returned sum can pass stopAbove by up
            // to one row of distances.
            for (int y = 0; y < block.Height && sum <= stopAbove; y++)
            {
                byte* r = reference.Row(refAt.Y + y) + refAt.X * bpp;
                byte* l = live.Row(liveAt.Y + y) + liveAt.X * bpp;
                for (int x = 0; x < block.Width; x++, r += bpp, l += bpp)
                    for (int c = 0; c < channels; c++)
                        sum += Distance(r[c], l[c]);
            }
            return sum;
        }

        public void Dispose()
        {
            // After this, the first Process overload throws until InitDownSampling runs again.
            m_Pattern = null;
        }
    }

    /// <summary>Registration by the sum of absolute differences.</summary>
    public class SumOfAbsoluteDifferencesAvx2 : RegistrationBase
    {
        protected override long Distance(int a, int b) => Math.Abs(a - b);

        protected override long MaxDistance => 255;
    }

    /// <summary>Registration by the sum of squared differences.</summary>
    public class SumOfSquaredDifferencesAvx2 : RegistrationBase
    {
        protected override long Distance(int a, int b) => (a - b) * (a - b);

        protected override long MaxDistance => 255 * 255;
    }
}
