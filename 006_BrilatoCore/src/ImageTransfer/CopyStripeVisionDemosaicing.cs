/*
 * Copies stripes with direct debayering and no white balance. UpdateStrategy picks it whenever
 * direct debayering is on and white balance is off, whatever the vision and grayscale flags say.
 */
using System;
using Native;

namespace Brilato.Core.ImageTransfer
{
    internal class CopyStripeVisionDemosaicing : ICopyStripeStrategy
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

            // Ensures LeftPaddings is not null before the native call reads it.
            copyParams.CheckLeftPaddings();

            // Besides the common stripe arguments, it passes the first red pixel origin derived
            // from the mirror flags and the saturation set through CopyStripeContext.
            ImagingCore.CameraStripes.CopyStripeVisionDemosaicing(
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
                tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe,
                copyParams.FirstRedPixelX,
                copyParams.FirstRedPixelY,
                copyParams.Saturation
            );
        }
    }
}
