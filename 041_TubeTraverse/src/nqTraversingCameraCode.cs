using System;
using System.Runtime.InteropServices;
using System.Threading;
using Native;

namespace TubeTraverse
{
    /// <summary>
    /// The traversing (EagleView) camera's image stabilization and the sync LEDs of the stripe
    /// camera. A traversing camera image is reduced to its partial line averages: per image row, the
    /// mean gray value of the registration pattern's columns (int32 entries, 4 bytes each). The live
    /// profile covers the reference pattern's height plus the search window above and below it, so
    /// the pattern starts at index searchWindowHeight of it; the reference profile holds the pattern
    /// alone. The vertical registration is the shift within the search window at which the live
    /// profile correlates best with the reference.
    /// </summary>
    public unsafe class nqTraversingCameraCode
    {
        public static nqTraversingCameraCode Instance { get; } = new nqTraversingCameraCode();

        /// <summary>
        /// Computes the live profile of the image (and, when takeReferenceImage, the reference
        /// profile from it) around the image's middle row. False when the image is locked for
        /// writing or too low for pattern and search window. Rows whose average stays under
        /// partialLineAverageThreshold count as 0 (no pattern there). The arrays are (re)allocated
        /// when their lengths change; the caller owns and frees them.
        /// </summary>
        public bool ComputeTraversingCameraImages(ReaderWriterLockSlim imageLock, ExclusiveNativeBuffer image, int width,
            int searchWindowHeight, int referencePatternHeight, ref int referenceLength, uint firstColumn, uint numberOfColumns,
            int partialLineAverageThreshold, ref IntPtr liveProfile, bool imageStabilization, bool takeReferenceImage,
            ref IntPtr referenceProfile, ref int liveLength, out int patternStartIndex)
        {
            patternStartIndex = searchWindowHeight;
            int profileLength = referencePatternHeight + 2 * searchWindowHeight;
            if (referencePatternHeight <= 0 || searchWindowHeight < 0 || profileLength > image.Height)
                return false;
            if (!imageLock.TryEnterReadLock(0))
                return false;
            try
            {
                Allocate(ref liveProfile, ref liveLength, profileLength);
                Allocate(ref referenceProfile, ref referenceLength, referencePatternHeight);
                int columns = (int)Math.Min(numberOfColumns, (uint)Math.Max(0, Math.Min(width, image.Width) - (int)firstColumn));
                int top = (image.Height - profileLength) / 2;
                var live = (int*)liveProfile;
                for (int i = 0; i < profileLength; i++)
                {
                    int average = RowAverage(image, top + i, (int)firstColumn, columns);
                    live[i] = average < partialLineAverageThreshold ? 0 : average;
                }
                if (takeReferenceImage)
                    Buffer.MemoryCopy(live + patternStartIndex, (void*)referenceProfile, referencePatternHeight * 4L, referencePatternHeight * 4L);
                return true;
            }
            finally
            {
                imageLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The vertical registration (rows, -searchWindowHeight..searchWindowHeight) at which the
        /// live profile matches the reference best, and the quality of that match (normalized cross
        /// correlation, 1: equal shape; 0 when either profile is flat).
        /// </summary>
        public double ComputeTraversingCameraRegistration(IntPtr referenceProfile, IntPtr liveProfile, int referencePatternHeight,
            int searchWindowHeight, out int registrationY)
        {
            var reference = (int*)referenceProfile;
            var live = (int*)liveProfile;
            registrationY = 0;
            double best = double.MinValue;
            for (int shift = -searchWindowHeight; shift <= searchWindowHeight; shift++)
            {
                double ncc = Correlation(reference, live + searchWindowHeight + shift, referencePatternHeight);
                if (ncc > best)
                {
                    best = ncc;
                    registrationY = shift;
                }
            }
            return Math.Max(best, 0);
        }

        /// <summary>
        /// The code the sync LEDs show in the stripe: LED i (at offsetsX[i], offsetsY[i] of the
        /// stripe, mirrored as the stripe is) lit - brighter than brightnessThreshold - sets bit i;
        /// the code is that number plus 1, 0 when no LED is lit, -1 when an LED lies outside the
        /// stripe (offsets and mirroring do not match).
        /// </summary>
        public int ReadTraversingCameraSyncLedsState(int sensorWidth, bool mirrorLeftRight, bool mirrorUpDown, IntPtr stripe,
            int[] offsetsX, int[] offsetsY, int brightnessThreshold, int stripeHeight)
        {
            int bits = 0;
            for (int i = 0; i < offsetsX.Length && i < offsetsY.Length; i++)
            {
                int x = mirrorLeftRight ? sensorWidth - 1 - offsetsX[i] : offsetsX[i];
                int y = mirrorUpDown ? stripeHeight - 1 - offsetsY[i] : offsetsY[i];
                if (x < 0 || x >= sensorWidth || y < 0 || y >= stripeHeight)
                    return -1;
                byte* pixel = (byte*)stripe + ((long)y * sensorWidth + x) * 4;
                if (Gray(pixel) > brightnessThreshold)
                    bits |= 1 << i;
            }
            return bits == 0 ? 0 : bits + 1;
        }

        private static void Allocate(ref IntPtr array, ref int length, int newLength)
        {
            if (array != IntPtr.Zero && length == newLength)
                return;
            if (array != IntPtr.Zero)
                Marshal.FreeHGlobal(array);
            array = Marshal.AllocHGlobal(newLength * 4);
            length = newLength;
        }

        private static int RowAverage(ExclusiveNativeBuffer image, int row, int firstColumn, int columns)
        {
            if (columns <= 0)
                return 0;
            byte* line = (byte*)image.MemoryPtr + (long)row * image.Stride + (long)firstColumn * 4;
            long sum = 0;
            for (int c = 0; c < columns; c++)
                sum += Gray(line + c * 4);
            return (int)(sum / columns);
        }

        private static int Gray(byte* bgra) => (bgra[0] + bgra[1] + bgra[2]) / 3;

        private static double Correlation(int* a, int* b, int n)
        {
            double meanA = 0, meanB = 0;
            for (int i = 0; i < n; i++)
            {
                meanA += a[i];
                meanB += b[i];
            }
            meanA /= n;
            meanB /= n;
            double ab = 0, aa = 0, bb = 0;
            for (int i = 0; i < n; i++)
            {
                double da = a[i] - meanA, db = b[i] - meanB;
                ab += da * db;
                aa += da * da;
                bb += db * db;
            }
            return aa > 0 && bb > 0 ? ab / Math.Sqrt(aa * bb) : 0;
        }
    }
}
