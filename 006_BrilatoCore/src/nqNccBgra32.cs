/*
 * Computes the normalized cross-correlation (NCC) between a window of a live image and a window of
 * the same size in a template. Both images are stored as 32-bit BGRA pixels and reduced to 8-bit
 * luma. Separate passes produce the luma sum, the sum of squares and the sum of
 * live-times-template products, and CalculateNCC combines the five sums into one coefficient.
 * Private overloads for snapshot buffers do the same work but map each row through a circular row
 * index. No method checks that a window lies inside its buffer.
 */
using System;
using Native;

namespace Brilato.Core
{
    public static  class nqNccBgra32
    {
        /// <summary>
        /// Adds the luma of every pixel in the xWindow by yWindow window whose top-left corner is
        /// (xOffset, yOffset). Rows are taken as Width pixels apart with no padding, and a
        /// zero-sized window returns 0.
        /// </summary>
        public unsafe static long BGRA32Sum(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {
            if (aLive == null)
                throw new ArgumentNullException("aLive");

            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;

            int* bluepix = (int*) ptr.ToPointer();

            for (int y = yOffset; y < yOffset + yWindow; y++)
            {
                for (int x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        // Row-major pixel index: with Width 640, x 5 and y 2 this is 640 * 2 + 5 =
                        // 1285.
                        ulong offsetLive = (ulong)(aLive.Width * y + x);

                        // BGRA32
                        // Interleaved (0011 2233) instead of
                        // Multiple Arrays (0123 0123).
                        int greenblue = bluepix[offsetLive];
                        // Blue sits in the low byte, with green and red above it, and the top byte
                        // is never read. The weights 77 + 150 + 29 add up to 256, so the shift by
                        // 8 scales the sum back: white gives 255 and pure red gives 19635 >> 8 =
                        // 76.
                        int blue = (greenblue >> 0) & 0xff;
                        int green = (greenblue >> 8) & 0xff;
                        int red = (greenblue >> 16) & 0xff;

                        // Y' = 0.299 * R' + 0.587 * G + 0.114 * B
                        sum += (red * 77 + green * 150 + blue * 29) >> 8;
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Same sum for a snapshot buffer whose rows are circular: logical row y is stored at
        /// physical row (y + TopLine) masked with CircularRowsMask. It has no null check and is
        /// reached only through the private snapshot NCC overload.
        /// </summary>
        unsafe static long BGRA32Sum(ExclusiveNativeSnapshotBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {

            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;

            int* bluepix = (int*) ptr.ToPointer();
            long topLine = aLive.TopLine;
            long mask = aLive.CircularRowsMask;

            for (long y = yOffset; y < yOffset + yWindow; y++)
            {
                // The mask wraps the row index: TopLine 6, mask 7 and y 3 give 9 & 7 = 1, so
                // physical row 1 is read.
                long yBuffOffset = ((y + topLine) & mask) * aLive.Width;
                for (long x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(yBuffOffset + x);

                        // BGRA32
                        // Interleaved (0011 2233) instead of
                        // Multiple Arrays (0123 0123).
                        int greenblue = bluepix[offsetLive];
                        int blue = (greenblue >> 0) & 0xff;
                        int green = (greenblue >> 8) & 0xff;
                        int red = (greenblue >> 16) & 0xff;

                        // Y' = 0.299 * R' + 0.587 * G + 0.114 * B
                        sum += (red * 77 + green * 150 + blue * 29) >> 8;
                    }
                }
            }

            return sum;
        }


        /// <summary>
        /// Sums the squared luma over the window, with the same layout and window rules as
        /// BGRA32Sum. One pixel contributes at most 255 * 255 = 65025, so the square fits in int
        /// before it is added to the long sum.
        /// </summary>
        public unsafe static long BGRA32SumSq(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {
            if (aLive == null)
                throw new ArgumentNullException("aLive");
        
            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;
            
            int* bluepix = (int*) ptr.ToPointer();
            
            for (int y = yOffset; y < yOffset + yWindow; y++)
            {
                for (int x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(aLive.Width * y + x);
        
                        // BGRA32
                        // Interleaved (0011 2233) instead of
                        // Multiple Arrays (0123 0123).
                        int greenblue = bluepix[offsetLive];
                        int blue = (greenblue >> 0) & 0xff;
                        int green = (greenblue >> 8) & 0xff;
                        int red = (greenblue >> 16) & 0xff;
        
                        // Y' = 0.299 * R' + 0.587 * G + 0.114 * B
                        int pixVal = (red * 77 + green * 150 + blue * 29) >> 8;
                        sum += pixVal * pixVal;
                    }
                }
            }
            
            return sum;
        }


        /// <summary>
        /// Circular-row counterpart of BGRA32SumSq, which maps rows the same way as the snapshot
        /// BGRA32Sum.
        /// </summary>
        static unsafe long BGRA32SumSq(ExclusiveNativeSnapshotBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {
        
            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;
            int* bluepix = (int*) ptr.ToPointer();
            long topLine = aLive.TopLine;
            long mask = aLive.CircularRowsMask;
            for (long y = yOffset; y < yOffset + yWindow; y++)
            {
                long yBuffOffset = ((y + topLine) & mask) * aLive.Width;
                for (long x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(yBuffOffset + x);
        
                        // BGRA32
                        // Interleaved (0011 2233) instead of
                        // Multiple Arrays (0123 0123).
                        int greenblue = bluepix[offsetLive];
                        int blue = (greenblue >> 0) & 0xff;
                        int green = (greenblue >> 8) & 0xff;
                        int red = (greenblue >> 16) & 0xff;
        
                        // Y' = 0.299 * R' + 0.587 * G + 0.114 * B
                        long pixVal = (red * 77 + green * 150 + blue * 29) >> 8;
                        sum += pixVal * pixVal;
                    }
                }
            }
            
            return sum;
        }
        
        
        /// <summary>
        /// Sums live luma times template luma at matching window positions. Pixel (x, y) of the
        /// window is read at (xOffset + x, yOffset + y) in the live buffer and at (xTemplOffset +
        /// x, yTemplOffset + y) in the template, each with its own Width as row stride.
        /// </summary>
        public unsafe static long BGRA32SumCorr(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow)
        {
            if (aLive == null)
                throw new ArgumentNullException("aLive");
            if (aTempl == null)
                throw new ArgumentNullException("aTempl");
        
            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;
            IntPtr tptr = aTempl.MemoryPtr;
            
            int* bluepix = (int*) ptr.ToPointer();
            int* tbluepix = (int*) tptr.ToPointer();
            
            for (int y = 0; y < yWindow; y++)
            {
                for (int x = 0; x < xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(aLive.Width * (yOffset + y) + (xOffset + x));
        
                        // BGRA32
                        // Interleaved (0011 2233) instead of
                        // Multiple Arrays (0123 0123).
                        int greenblue = bluepix[offsetLive];
                        int blue = (greenblue >> 0) & 0xff;
                        int green = (greenblue >> 8) & 0xff;
                        int red = (greenblue >> 16) & 0xff;
        
                        // Y' = 0.299 * R' + 0.587 * G + 0.114 * B
                        int pixVal = (red * 77 + green * 150 + blue * 29) >> 8;
        
                        // Template
        
                        offsetLive = (ulong)(aTempl.Width * (yTemplOffset + y) + (xTemplOffset + x));
        
                        greenblue = tbluepix[offsetLive];
                        blue = (greenblue >> 0) & 0xff;
                        green = (greenblue >> 8) & 0xff;
                        red = (greenblue >> 16) & 0xff;
        
                        int templVal = (red * 77 + green * 150 + blue * 29) >> 8;
        
                        // Each product is at most 65025, so the per-pixel int arithmetic stays in
                        // range and only the running total needs to be long.
                        sum += pixVal * templVal;
                    }
                }
            }
        
            return sum;
        }


        /// <summary>
        /// Snapshot form of BGRA32SumCorr: only the live buffer wraps through TopLine and the mask,
        /// while the template is addressed as a plain row-major buffer.
        /// </summary>
        unsafe static long BGRA32SumCorr(ExclusiveNativeSnapshotBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow)
        {
        
            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;
            IntPtr tptr = aTempl.MemoryPtr;
            
            int* bluepix = (int*) ptr.ToPointer();
            int* tbluepix = (int*) tptr.ToPointer();
            long topLine = aLive.TopLine;
            long mask = aLive.CircularRowsMask;
            for (long y = 0; y < yWindow; y++)
            {
                // yOffset is added before masking so that the window start itself is shifted into
                // the circular layout; xOffset is added after masking because columns do not wrap.
                long yBuffOffset = ((y + topLine + yOffset) & mask) * aLive.Width + xOffset;
                long yBuffOffset2 = (y + yTemplOffset) * aTempl.Width + xTemplOffset;
                for (long x = 0; x < xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(yBuffOffset + x);
        
                        // BGRA32
                        // Interleaved (0011 2233) instead of
                        // Multiple Arrays (0123 0123).
                        int greenblue = bluepix[offsetLive];
                        int blue = (greenblue >> 0) & 0xff;
                        int green = (greenblue >> 8) & 0xff;
                        int red = (greenblue >> 16) & 0xff;
        
                        // Y' = 0.299 * R' + 0.587 * G + 0.114 * B
                        long pixVal = (red * 77 + green * 150 + blue * 29) >> 8;
        
                        // Template
        
                        offsetLive = (ulong)(yBuffOffset2 + x);
        
                        greenblue = tbluepix[offsetLive];
                        blue = (greenblue >> 0) & 0xff;
                        green = (greenblue >> 8) & 0xff;
                        red = (greenblue >> 16) & 0xff;
        
                        long templVal = (red * 77 + green * 150 + blue * 29) >> 8;
        
                        sum += pixVal * templVal;
                    }
                }
            }
        
            return sum;
        }
        
        
        
        /// <summary>
        /// Evaluates (n * SumIT - SumI * SumT) / sqrt((n * SumSqI - SumI^2) * (n * SumSqT -
        /// SumT^2)) with n = xWindow * yWindow. For example, a 2 by 1 window with live lumas 10, 20
        /// and template lumas 30, 50 gives a numerator of 2600 - 2400 = 200. Its variance terms are
        /// 100 and 400, so the result is 200 / sqrt(40000) = 1.0.
        /// </summary>
        public static double CalculateNCC(int xWindow, int yWindow, long SumI, long SumSqI, long SumT, long SumSqT, long SumIT)
        {
            long count = xWindow * yWindow;
            double sSumSqI = (double) count * SumSqI - (double) SumI * SumI;
            double sSumSqT = (double) count * SumSqT - (double) SumT * SumT;
            double denom = sSumSqI * sSumSqT;
            // A window of uniform luma in either image makes both the numerator and the
            // denominator zero, so the result is NaN rather than an exception.
            return ((count * SumIT - SumI * SumT) / Math.Sqrt(denom));
        }
        
        
        /// <summary>
        /// Computes all five sums in five separate passes over the windows and then combines them;
        /// the helpers it calls check both buffers for null.
        /// </summary>
        public static double NCC(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow)
        {
            long SumI = nqNccBgra32.BGRA32Sum(aLive, xOffset, yOffset, xWindow, yWindow);
        
            long SumSqI = nqNccBgra32.BGRA32SumSq(aLive, xOffset, yOffset, xWindow, yWindow);
        
            long SumT = nqNccBgra32.BGRA32Sum(aTempl, xTemplOffset, yTemplOffset, xWindow, yWindow);
            long SumSqT = nqNccBgra32.BGRA32SumSq(aTempl, xTemplOffset, yTemplOffset, xWindow, yWindow);
        
            long SumIT = nqNccBgra32.BGRA32SumCorr(aLive, xOffset, yOffset, aTempl, xTemplOffset, yTemplOffset, xWindow, yWindow);
        
            return CalculateNCC(xWindow, yWindow, SumI, SumSqI, SumT, SumSqT, SumIT);
        }
        
        
        /// <summary>
        /// Takes SumT and SumSqT from the caller, for instance from BGRA32Sum and BGRA32SumSq run
        /// once on the template. Only the three sums that depend on the live window are then
        /// recomputed for each position.
        /// </summary>
        public static double NCC(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow,
            long SumT, long SumSqT)
        {
            long SumI = nqNccBgra32.BGRA32Sum(aLive, xOffset, yOffset, xWindow, yWindow);
        
            long SumSqI = nqNccBgra32.BGRA32SumSq(aLive, xOffset, yOffset, xWindow, yWindow);
        
            long SumIT = nqNccBgra32.BGRA32SumCorr(aLive, xOffset, yOffset, aTempl, xTemplOffset, yTemplOffset, xWindow, yWindow);
        
            return CalculateNCC(xWindow, yWindow, SumI, SumSqI, SumT, SumSqT, SumIT);
        }
        
        
        /// <summary>
        /// Snapshot-buffer form of the overload above: because aLive is an
        /// ExclusiveNativeSnapshotBuffer, overload resolution sends each sum to the circular-row
        /// helpers.
        /// </summary>
        static double NCC(ExclusiveNativeSnapshotBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow,
            long SumT, long SumSqT)
        {
            long SumI = nqNccBgra32.BGRA32Sum(aLive, xOffset, yOffset, xWindow, yWindow);
        
            long SumSqI = nqNccBgra32.BGRA32SumSq(aLive, xOffset, yOffset, xWindow, yWindow);
        
            long SumIT = nqNccBgra32.BGRA32SumCorr(aLive, xOffset, yOffset, aTempl, xTemplOffset, yTemplOffset, xWindow, yWindow);
        
            return CalculateNCC(xWindow, yWindow, SumI, SumSqI, SumT, SumSqT, SumIT);
        }
        
    }
}
