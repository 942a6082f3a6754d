/*
 * Copies camera stripes from BGRA DMA buffers into the ring buffer by forwarding every call to
 * CameraStripes.Copy with the Bgra source kind. The four entry points differ in two ways. One is
 * whether the lines to skip are a single count for all cameras or an array looked up per camera.
 * The other is whether a white-balance setting is built from the extra arguments or null is
 * passed. Every call passes the same final arguments 0, 0 and 1.
 */
using System;
using ImagingCore;

namespace TubeSpeedBaseAlgorithms
{
    /// <summary>Base kernels: stripe copy of BGRA cameras into the ring buffer (see <see cref="CameraStripes"/>).</summary>
    public static partial class nqBaseAlgorithms
    {
        /// <summary>
        /// The lambda ignores its argument, so every camera gets the same skipLines.
        /// </summary>
        public static void CopyStripe(IntPtr ring, long[] topLines, long rowMask, IntPtr[] dmaBuffers, int stripeHeight, int sensorWidth,
            int totalUsedPixels, int[] cameraSequence, int[] leftPaddings, int[] stripeWidths, int skipLines)
            => CameraStripes.Copy(CameraStripes.Source.Bgra, ring, topLines, rowMask, dmaBuffers, stripeHeight, sensorWidth, totalUsedPixels, cameraSequence, leftPaddings, stripeWidths, c => skipLines, null, 0, 0, 1);

        /// <summary>
        /// The lambda indexes skipLines with the argument CameraStripes.Copy passes it, so the
        /// array must cover every value Copy asks for.
        /// </summary>
        public static void CopyStripeVision(IntPtr ring, long[] topLines, long rowMask, IntPtr[] dmaBuffers, int stripeHeight, int sensorWidth,
            int totalUsedPixels, int[] cameraSequence, int[] leftPaddings, int[] stripeWidths, int[] skipLines)
            => CameraStripes.Copy(CameraStripes.Source.Bgra, ring, topLines, rowMask, dmaBuffers, stripeHeight, sensorWidth, totalUsedPixels, cameraSequence, leftPaddings, stripeWidths, c => skipLines[c], null, 0, 0, 1);

        /// <summary>
        /// The same call as CopyStripe, except that a white-balance setting is passed where
        /// CopyStripe passes null.
        /// </summary>
        public static void CopyStripeWithWhiteBalance(IntPtr ring, long[] topLines, long rowMask, IntPtr[] dmaBuffers, int stripeHeight, int sensorWidth,
            int totalUsedPixels, int[] cameraSequence, int[] leftPaddings, int[] stripeWidths, int skipLines,
            IntPtr[] whiteBalance, int sensorHeight, bool mirrorUpDown, int globalStripeOffset, int[] stripeOffsets, int shiftDivider)
            => CameraStripes.Copy(CameraStripes.Source.Bgra, ring, topLines, rowMask, dmaBuffers, stripeHeight, sensorWidth, totalUsedPixels, cameraSequence, leftPaddings, stripeWidths, c => skipLines,
                WhiteBalance(whiteBalance, sensorHeight, mirrorUpDown, globalStripeOffset, stripeOffsets, shiftDivider), 0, 0, 1);

        public static void CopyStripeVisionWithWhiteBalance(IntPtr ring, long[] topLines, long rowMask, IntPtr[] dmaBuffers, int stripeHeight, int sensorWidth,
            int totalUsedPixels, int[] cameraSequence, int[] leftPaddings, int[] stripeWidths, int[] skipLines,
            IntPtr[] whiteBalance, int sensorHeight, bool mirrorUpDown, int globalStripeOffset, int[] stripeOffsets, int shiftDivider)
            => CameraStripes.Copy(CameraStripes.Source.Bgra, ring, topLines, rowMask, dmaBuffers, stripeHeight, sensorWidth, totalUsedPixels, cameraSequence, leftPaddings, stripeWidths, c => skipLines[c],
                WhiteBalance(whiteBalance, sensorHeight, mirrorUpDown, globalStripeOffset, stripeOffsets, shiftDivider), 0, 0, 1);

        /// <summary>
        /// Copies each argument unchanged into the matching field of the setting; shiftDivider goes
        /// into Shift and globalStripeOffset into GlobalOffset.
        /// </summary>
        private static CameraStripes.WhiteBalance WhiteBalance(IntPtr[] tables, int sensorHeight, bool mirrorUpDown, int globalStripeOffset, int[] stripeOffsets, int shiftDivider)
            => new CameraStripes.WhiteBalance { Tables = tables, SensorHeight = sensorHeight, MirrorUpDown = mirrorUpDown, GlobalOffset = globalStripeOffset, StripeOffsets = stripeOffsets, Shift = shiftDivider };
    }
}
