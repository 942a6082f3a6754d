using System;
using System.Runtime.InteropServices;
using Native;

namespace TubeSpeedBaseAlgorithms
{
    /// <summary>
    /// Registration helpers: projection histograms of a live snapshot and their shift search,
    /// and the 16-bit luma sums of the NCC search (luma images: one short a pixel, rows Stride
    /// bytes apart; sum tables: one int a pixel).
    /// </summary>
    public static unsafe partial class nqBaseAlgorithms
    {
        private static int ChannelSum(uint c) => (int)((c & 0xFF) + (c >> 8 & 0xFF) + (c >> 16 & 0xFF));

        /// <summary>
        /// Column sums of the three colour channels over <paramref name="rows"/> rows from row
        /// <paramref name="firstRow"/>, for the columns left - maxMoveX .. left + width + maxMoveX - 1
        /// (so histogram[i + maxMoveX] is column left + i).
        /// </summary>
        public static void fastCalculateXHistogram(ExclusiveNativeBuffer snapshot, int left, int width, int maxMoveX, int firstRow, int rows, int[] histogram)
        {
            for (int i = 0; i < width + 2 * maxMoveX; i++)
            {
                int x = left - maxMoveX + i, sum = 0;
                if (x >= 0 && x < snapshot.Width)
                    for (int y = 0; y < rows; y++)
                        sum += ChannelSum(((uint*)snapshot.Row(firstRow + y))[x]);
                histogram[i] = sum;
            }
        }

        /// <summary>Row sums of the three colour channels over the columns left + shiftX .. + width - 1, for <paramref name="rows"/> rows from row <paramref name="firstRow"/>.</summary>
        public static void fastCalculateYHistogram(ExclusiveNativeBuffer snapshot, int left, int width, int shiftX, int firstRow, int rows, int[] histogram)
        {
            int x0 = Math.Max(0, left + shiftX), x1 = Math.Min(snapshot.Width, left + shiftX + width);
            for (int y = 0; y < rows; y++)
            {
                uint* row = (uint*)snapshot.Row(firstRow + y);
                int sum = 0;
                for (int x = x0; x < x1; x++)
                    sum += ChannelSum(row[x]);
                histogram[y] = sum;
            }
        }

        /// <summary>difference[s] = sum over i in [start, stop) of |reference[i] - actual[i + s]|, for s in [0, shifts).</summary>
        public static void fastCalculateSumOfAbsDiffFromI32ToI64(int[] reference, int[] actual, int shifts, int start, int stop, long[] difference)
        {
            for (int s = 0; s < shifts; s++)
            {
                long sum = 0;
                for (int i = start; i < stop; i++)
                    sum += Math.Abs((long)reference[i] - actual[i + s]);
                difference[s] = sum;
            }
        }

        /// <summary>As the absolute form, with squared differences.</summary>
        public static void fastCalculateSumOfSquareDiffFromI32ToI64(int[] reference, int[] actual, int shifts, int start, int stop, long[] difference)
        {
            for (int s = 0; s < shifts; s++)
            {
                long sum = 0;
                for (int i = start; i < stop; i++)
                {
                    long d = (long)reference[i] - actual[i + s];
                    sum += d * d;
                }
                difference[s] = sum;
            }
        }

        private static short* Luma16(ExclusiveNativeBuffer b, int x, int y) => (short*)b.Row(y) + x;

        /// <summary>Luma (0.299 R + 0.587 G + 0.114 B, or the plain mean) of the BGRA block at (x, y), width x height, into the 16-bit image; pixels outside the source give 0.</summary>
        public static void fastConvertBgra32ToGray16ByLuminocity(ExclusiveNativeBuffer source, int x, int y, ExclusiveNativeBuffer luma16, int width, int height, bool weighted)
        {
            for (int r = 0; r < height; r++)
            {
                short* d = Luma16(luma16, 0, r);
                bool inside = y + r >= 0 && y + r < source.Height;
                uint* s = inside ? (uint*)source.Row(y + r) : null;
                for (int c = 0; c < width; c++)
                {
                    int sx = x + c;
                    if (s == null || sx < 0 || sx >= source.Width)
                    {
                        d[c] = 0;
                        continue;
                    }
                    uint p = s[sx];
                    int b = (int)(p & 0xFF), g = (int)(p >> 8 & 0xFF), red = (int)(p >> 16 & 0xFF);
                    d[c] = (short)(weighted ? (299 * red + 587 * g + 114 * b + 500) / 1000 : (red + g + b + 1) / 3);
                }
            }
        }

        public static long fastCalculateSumI16(ExclusiveNativeBuffer luma16, int x, int y, int width, int height)
        {
            long sum = 0;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                    sum += Luma16(luma16, x, y + r)[c];
            return sum;
        }

        public static long fastCalculateSumSqI16(ExclusiveNativeBuffer luma16, int x, int y, int width, int height)
        {
            long sum = 0;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                {
                    long v = Luma16(luma16, x, y + r)[c];
                    sum += v * v;
                }
            return sum;
        }

        /// <summary>Sum of live times template over the two windows.</summary>
        public static int fastCalculateSumCorrI16(ExclusiveNativeBuffer live16, int x, int y, ExclusiveNativeBuffer template16, int templateX, int templateY, int width, int height)
        {
            int sum = 0;
            for (int r = 0; r < height; r++)
            {
                short* l = Luma16(live16, x, y + r), t = Luma16(template16, templateX, templateY + r);
                for (int c = 0; c < width; c++)
                    sum += l[c] * t[c];
            }
            return sum;
        }

        /// <summary>Per row, running sums of the values and of their squares (the luma image's columns in use are half its pixels: two a 32-bit cell).</summary>
        public static void fastCalculateRunningHSumSumSqFromI16ToI32(ExclusiveNativeBuffer luma16, ExclusiveNativeBuffer sum32, ExclusiveNativeBuffer sumSq32)
        {
            int width = luma16.ColumnsInUse * 2;
            for (int r = 0; r < luma16.RowsInUse; r++)
            {
                short* s = Luma16(luma16, 0, r);
                int* sum = (int*)sum32.Row(r), sq = (int*)sumSq32.Row(r);
                int a = 0, b = 0;
                for (int c = 0; c < width; c++)
                {
                    a += s[c];
                    b += s[c] * s[c];
                    sum[c] = a;
                    sq[c] = b;
                }
            }
        }

        /// <summary>Running sums down each column, in place: a row-summed table becomes a summed-area table.</summary>
        public static void fastCalculateInPlaceRunningVSumFromI32ToI32(ExclusiveNativeBuffer table32)
        {
            for (int r = 1; r < table32.Height; r++)
            {
                int* above = (int*)table32.Row(r - 1), row = (int*)table32.Row(r);
                for (int c = 0; c < table32.Width; c++)
                    row[c] += above[c];
            }
        }

        /// <summary>Frees an unmanaged array (AllocHGlobal) and sets the pointer to zero.</summary>
        public static void SafeDeleteUnmanagedArray(ref IntPtr array)
        {
            if (array != IntPtr.Zero)
                Marshal.FreeHGlobal(array);
            array = IntPtr.Zero;
        }

        /// <summary>Every pixel with any colour (BGR not 0) becomes <paramref name="color"/>.</summary>
        public static void MultiColorToSpecificColor(IntPtr source, IntPtr target, int width, int rows, uint color)
        {
            uint* s = (uint*)source, d = (uint*)target;
            for (long i = 0; i < (long)width * rows; i++)
                d[i] = (s[i] & 0xFFFFFF) != 0 ? color : s[i];
        }

        /// <summary>Opaque where a pixel has colour (BGR not 0), transparent elsewhere.</summary>
        public static void SetAlphaWhereColor(IntPtr source, IntPtr target, int width, int rows)
        {
            uint* s = (uint*)source, d = (uint*)target;
            for (long i = 0; i < (long)width * rows; i++)
                d[i] = (s[i] & 0xFFFFFF) | ((s[i] & 0xFFFFFF) != 0 ? 0xFF000000u : 0);
        }
    }
}
