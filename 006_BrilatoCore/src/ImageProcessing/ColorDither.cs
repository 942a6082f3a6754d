/*
 * Replaces each pixel in the execution region with the nearest palette colour by Euclidean RGB
 * distance, keeping the source pixel's alpha. Where the chosen colour equals Background it writes
 * 0 instead. Results are cached per opaque source colour in mapping, so repeated colours skip the
 * search. The cache is never cleared, so colours added to the palette later do not change entries
 * already cached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
    public class ColorDither : ImageTask
    {
        /// <summary>
        /// Add a color to the palette of available colors.
        /// </summary>
        /// <param name="c"></param>
        public void AddColor(Color c)
        {
            palette.Add(c);
        }

        public void AddColors(IEnumerable<Color> colors)
        {
            palette.AddRange(colors);
        }

        public IEnumerable<Color> Colors
        {
            get { return palette; }
        }

        public Color Background
        {
            get { return Color.FromArgb((int)background); }
            set { background = (uint)value.ToArgb(); }
        }

        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr destImagePointer, int stride, int width, int height)
        {
            ExecutionInfo executionInfo = GetExecutionInfo(width, height);
            Rectangle roi = executionInfo.Roi;
            uint* source = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);
            // A zero destination pointer makes the task write over the source.
            uint* destArray = destImagePointer == IntPtr.Zero ? source : (uint*)executionInfo.GetStartPointer((int*)destImagePointer, width);
            uint* sourcePtr;
            uint* dest;

            for (int y = roi.Top; y < roi.Bottom; y++)
            {
                sourcePtr = source;
                dest = destArray;
                for (int x = roi.Left; x < roi.Right; x++, sourcePtr++, dest++)
                {
                    *dest = SetTransparency(GetNearestColor(*sourcePtr), *sourcePtr);
                }
                source += width;
                destArray += width;
            }
        }

        /// <summary>
        /// Map a color to a color in the palette.
        /// </summary>
        /// <param name="from"></param>
        /// <returns></returns>
        private uint GetNearestColor(uint from)
        {
            // Forcing alpha to 0xFF lets pixels that differ only in alpha share one cache entry
            // and one search.
            from = from | 0xff000000;
            uint to;
            if (mapping.TryGetValue(from, out to))
            {
                return to;
            }

            byte r1, g1, b1, r2, g2, b2;
            double closest = double.MaxValue;
            double current;

            r1 = (byte)(from >> 16);
            g1 = (byte)(from >> 8);
            b1 = (byte)(from);

            // With an empty palette the opaque input colour is returned unchanged.
            to = from;
            foreach (var color in palette)
            {
                var c = (uint)color.ToArgb();
                r2 = (byte)(c >> 16);
                g2 = (byte)(c >> 8);
                b2 = (byte)(c);

                current = Math.Sqrt(Math.Pow((r2 - r1), 2) + Math.Pow((g2 - g1), 2) + Math.Pow(b2 - b1, 2));

                // Strict less-than keeps the earlier palette colour on a tie: for (10,10,10)
                // against (0,0,0) and (20,20,20), both about 17.3 away, the first wins.
                if (current < closest)
                {
                    closest = current;
                    to = c;
                }
            }

            mapping.Add(from, to | 0xff000000);
            return to;
        }

        private uint SetTransparency(uint color, uint transparency)
        {
            // The colour must equal the background in all 32 bits, alpha included, to become fully
            // transparent 0; otherwise its RGB is joined with the source pixel's alpha.
            if (color != background)
                return (color & 0x00ffffff) | (transparency & 0xff000000);
            return 0;
        }

        /// <summary>
        /// Opaque white by default.
        /// </summary>
        private uint background = 0xffffffff;
        private Dictionary<uint, uint> mapping = new Dictionary<uint, uint>();
        private List<Color> palette = new List<Color>();
    }
}
