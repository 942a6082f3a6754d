using System;
using System.Collections.Generic;
using System.Drawing;

namespace ImagingCore
{
    /// <summary>
    /// Region growing from a seed (4-neighbourhood) over pixels whose colour lies within a
    /// threshold of the seed colour (largest channel difference). The target is 8-bit: reached
    /// pixels are set to 0; pixels already 0 in the target stop the fill, as do pixels that are 0
    /// in the optional bounds mask (8-bit, target stride).
    /// </summary>
    public unsafe class FloodFill
    {
        /// <param name="transparencyAsBackground">Source pixels whose alpha is <paramref name="transparentAlpha"/> are not filled; they get <paramref name="backgroundValue"/>.</param>
        public void Process(IntPtr source, int stride, Size size, bool isGray, IntPtr boundsMask, Point seed, int threshold,
            bool transparencyAsBackground, int transparentAlpha, int backgroundValue, IntPtr target, int targetStride)
        {
            if (seed.X < 0 || seed.Y < 0 || seed.X >= size.Width || seed.Y >= size.Height)
                return;
            int bpp = isGray ? 1 : 4;
            byte* src = (byte*)source, dst = (byte*)target, bounds = (byte*)boundsMask;
            byte* seedPixel = src + (long)seed.Y * stride + seed.X * bpp;
            var pending = new Stack<Point>();
            pending.Push(seed);
            while (pending.Count > 0)
            {
                var p = pending.Pop();
                if (p.X < 0 || p.Y < 0 || p.X >= size.Width || p.Y >= size.Height)
                    continue;
                byte* t = dst + (long)p.Y * targetStride + p.X;
                if (*t == 0 || (bounds != null && bounds[(long)p.Y * targetStride + p.X] == 0))
                    continue;
                byte* s = src + (long)p.Y * stride + p.X * bpp;
                if (!isGray && transparencyAsBackground && s[3] == transparentAlpha)
                {
                    *t = (byte)backgroundValue;
                    continue;
                }
                int difference = 0;
                for (int c = 0; c < Math.Min(bpp, 3); c++)
                    difference = Math.Max(difference, Math.Abs(s[c] - seedPixel[c]));
                if (difference > threshold)
                    continue;
                *t = 0;
                pending.Push(new Point(p.X + 1, p.Y));
                pending.Push(new Point(p.X - 1, p.Y));
                pending.Push(new Point(p.X, p.Y + 1));
                pending.Push(new Point(p.X, p.Y - 1));
            }
        }
    }
}
