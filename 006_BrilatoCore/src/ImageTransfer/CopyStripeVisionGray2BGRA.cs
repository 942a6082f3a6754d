/*
 * Copies stripes on the vision path for a grayscale camera, with no white balance. UpdateStrategy
 * picks it when vision and the grayscale flag are on and direct debayering and white balance are
 * off.
 */
using System;
using Native;
using TubeSpeedBaseAlgorithms;

namespace Brilato.Core.ImageTransfer
{
    internal class CopyStripeVisionGray2BGRA : ICopyStripeStrategy
    {
        public void Copy(
            ExclusiveNativeSnapshotBuffer ringBuffer, long[] topLines,
            IntPtr[] dmaBuffers, int[] stripeWidths, CopyStripeParameters copyParams)
        {
            if (ringBuffer == null)
            {
                throw new ArgumentNullException("ringBuffer");
            }

            if (copyParams == null)
            {
                throw new ArgumentNullException("copyParams");
            }

            // The padding cache may be null after settings changes; this refills it first.
            copyParams.CheckLeftPaddings();

            // Takes the same arguments as the colour vision copy, including the whole skip-lines
            // array.
            ImagingCore.CameraStripes.CopyStripeVisionGray2BGRA(
            ringBuffer.MemoryPtr,
                topLines,
                ringBuffer.CircularRowsMask,
                dmaBuffers, 
                copyParams.StripeHeight, 
                copyParams.SensorWidth, 
                copyParams.TotalNumberOfUsedPixels,
                copyParams.CameraSequence, 
                copyParams.LeftPaddings,
                stripeWidths,
                tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe
            );
        }
    }
}
