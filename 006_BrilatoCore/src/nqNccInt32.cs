/*
 * Computes correlation sums and NCC coefficients for buffers of raw integer samples instead of
 * colour pixels. One set of helpers reads each pixel as a 32-bit value with a row stride of Width.
 * Another reads 16-bit values with a row stride of Width * 2, which gives the same number of bytes
 * per row. The NCC overloads combine the sums with the same formula as nqNccBgra32.CalculateNCC,
 * and the second overload takes the template sums from its caller.
 */
using System;
using Native;

namespace Brilato.Core
{
    public static  class nqNccInt32
    {
        /// <summary>
        /// Sums the 32-bit values in the window at (xOffset, yOffset), row-major with Width values
        /// per row; it checks neither for null nor for bounds.
        /// </summary>
        unsafe static long I32Sum(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {

            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;

            int* pix = (int*) ptr.ToPointer();

            for (int y = yOffset; y < yOffset + yWindow; y++)
            {
                for (int x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(aLive.Width * y + x);

                        // BGRA32 - 32 bit signed integer

                        int val = pix[offsetLive];

                        sum += val;
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Sums the 16-bit values in the window. Each value is widened to long as it is read,
        /// before it is added.
        /// </summary>
        public unsafe static long I16Sum(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {
            if (aLive == null)
                throw new ArgumentNullException("aLive");

            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;

            int width16 = aLive.Width * 2;

            short* pix = (short*) ptr.ToPointer();

            for (int y = yOffset; y < yOffset + yWindow; y++)
            {
                for (int x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        // Rows are width16 shorts apart: with Width 320, width16 is 640, and x 3,
                        // y 2 give 640 * 2 + 3 = 1283.
                        ulong offsetLive = (ulong)(width16 * y + x);

                        long val = pix[offsetLive];

                        sum += val;
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Sum of squares of the 32-bit values, laid out as in I32Sum.
        /// </summary>
        unsafe static long I32SumSq(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {

            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;

            int* pix = (int*) ptr.ToPointer();

            for (int y = yOffset; y < yOffset + yWindow; y++)
            {
                for (int x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(aLive.Width * y + x);

                        // BGRA32 - 32 bit signed integer

                        int val = pix[offsetLive];

                        // val is widened to long before squaring, so large magnitudes do not wrap around.
                        sum += (long) val * val;
                    }
                }
            }

            return sum;
        }


        /// <summary>
        /// Sum of squares of the 16-bit values, laid out as in I16Sum. Because val is a long, a
        /// square such as 32767 * 32767 = 1073676289 is formed in long arithmetic.
        /// </summary>
        public unsafe static long I16SumSq(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, int xWindow, int yWindow)
        {
            if (aLive == null)
                throw new ArgumentNullException("aLive");

            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;

            int width16 = aLive.Width * 2;

            short* pix = (short*) ptr.ToPointer();

            for (int y = yOffset; y < yOffset + yWindow; y++)
            {
                for (int x = xOffset; x < xOffset + xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(width16 * y + x);

                        long val = pix[offsetLive];

                        sum += val * val;
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Sums the products of matching 16-bit values in the live and template windows. Both
        /// buffers are indexed with the live buffer's width16, so they are read as having the same
        /// row length.
        /// </summary>
        public unsafe static long fastCalculateSumCorrI16(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow)
        {
            if (aLive == null)
                throw new ArgumentNullException("aLive");
            if (aTempl == null)
                throw new ArgumentNullException("aTempl");

            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;
            IntPtr tptr = aTempl.MemoryPtr;

            int width16 = aLive.Width * 2;

            short* pix = (short*) ptr.ToPointer();
            short* tpix = (short*) tptr.ToPointer();

            for (int y = 0; y < yWindow; y++)
            {
                for (int x = 0; x < xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(width16 * (yOffset + y) + (xOffset + x));

                        long val = pix[offsetLive];

                        // Template

                        offsetLive = (ulong)(width16 * (yTemplOffset + y) + (xTemplOffset + x));
                        long tval = tpix[offsetLive];

                        sum += val * tval;
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Runs the same correlation loop as the public overload, without null checks.
        /// </summary>
        static unsafe long fastCalculateSumCorrI16(out long ISum, out long ISumSq, ExclusiveNativeBuffer aLive, int xOffset, int yOffset,
            ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow)
        {
            long sum = 0;

            ISum = 1;
            ISumSq = 1;

            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;
            IntPtr tptr = aTempl.MemoryPtr;

            int width16 = aLive.Width * 2;

            short* pix = (short*) ptr.ToPointer();
            short* tpix = (short*) tptr.ToPointer();

            for (int y = 0; y < yWindow; y++)
            {
                for (int x = 0; x < xWindow; x++)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(width16 * (yOffset + y) + (xOffset + x));

                        long val = pix[offsetLive];

                        // Template

                        offsetLive = (ulong)(width16 * (yTemplOffset + y) + (xTemplOffset + x));
                        long tval = tpix[offsetLive];

                        sum += val * tval;
                    }
                }
            }

            return sum;
        }

        unsafe static long ISumCorrSSE4(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow)
        {
            long sum = 0;
            int width = aLive.Width;
            IntPtr ptr = aLive.MemoryPtr;
            IntPtr tptr = aTempl.MemoryPtr;

            int* pix = (int*) ptr.ToPointer();
            int* tpix = (int*) tptr.ToPointer();

            for (int y = 0; y < yWindow; y++)
            {
                for (int x = 0; x < xWindow; x += 4)
                {
                    unchecked
                    {
                        ulong offsetLive = (ulong)(aLive.Width * (yOffset + y) + (xOffset + x));

                        // BGRA32 - 32 bit signed integer
                        int val = pix[offsetLive];
                        offsetLive = (ulong)(aLive.Width * (yTemplOffset + y) + (xTemplOffset + x));
                        int valT = tpix[offsetLive];
                        sum += val * valT;
                    }
                }
            }

            return sum;
        }

        /// <summary>
        /// Checks both buffers for null, then combines the sums returned by the helpers using the
        /// NCC formula.
        /// </summary>
        public static double NCC(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow)
        {
            if (aTempl == null)
                throw new ArgumentNullException("aTempl");
            if (aLive == null)
                throw new ArgumentNullException("aLive");

            // xWindow * yWindow is multiplied as int and then widened, so a 16 by 8 window gives a
            // count of 128.
            long count = xWindow * yWindow;

            long SumI = I32Sum(aLive, xOffset, yOffset, xWindow, yWindow);

            long SumSqI = I32SumSq(aLive, xOffset, yOffset, xWindow, yWindow);

            long SumT, SumSqT;

            long SumIT = fastCalculateSumCorrI16(out SumT, out SumSqT,
                aLive, xOffset, yOffset, aTempl, xTemplOffset, yTemplOffset, xWindow, yWindow);

            // The variance terms are formed in double, so squaring a large sum does not wrap.
            double sSumSqI = count * (double) SumSqI - (double) SumI * SumI;
            double sSumSqT = count * (double) SumSqT - (double) SumT * SumT;

            double denom = sSumSqI * sSumSqT;

            return ((count * SumIT - SumI * SumT) / Math.Sqrt(denom));
        }

        /// <summary>
        /// Expects SumT and SumSqT for the template window from the caller, for instance from
        /// I16Sum and I16SumSq. I16Sum checks aLive for null, but aTempl is passed on unchecked.
        /// </summary>
        public static double NCC(ExclusiveNativeBuffer aLive, int xOffset, int yOffset, ExclusiveNativeBuffer aTempl, int xTemplOffset, int yTemplOffset, int xWindow, int yWindow,
            long SumT, long SumSqT)
        {
            long count = xWindow * yWindow;

            // The live sums and the correlation sum are measured here.
            long SumI = I16Sum(aLive, xOffset, yOffset, xWindow, yWindow);
            long SumSqI = I16SumSq(aLive, xOffset, yOffset, xWindow, yWindow);

            long SumIT = TubeSpeedBaseAlgorithms.nqBaseAlgorithms.fastCalculateSumCorrI16(
                aLive, xOffset, yOffset, aTempl, xTemplOffset, yTemplOffset, xWindow, yWindow);

            double sSumSqI = count * (double) SumSqI - (double) SumI * SumI;
            double sSumSqT = count * (double) SumSqT - (double) SumT * SumT;

            // With consistent sums, a uniform window in either image makes both the numerator and
            // the denominator zero, so the result is NaN.
            double denom = sSumSqI * sSumSqT;

            return ((count * SumIT - SumI * SumT) / Math.Sqrt(denom));
        }
    }
}
