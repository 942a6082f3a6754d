/*
 * Copies stripes with direct debayering and white balance. UpdateStrategy picks it when both flags
 * are on. It fills the shared white balance pointers for the current camera sequence, runs the
 * native routine, then calls the unlock step.
 */
using System;
using Native;

namespace Brilato.Core.ImageTransfer
{
    internal class CopyStripeVisionDemosaicingWithWhiteBalance : CopyStripeWithWhiteBalanceStrategy
    {
        public override void Copy(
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

            copyParams.CheckLeftPaddings();
            // Must run before the native call so that s_whiteBalanceBufferPointers holds this
            // sequence's buffers; the camera IDs index 16-slot arrays.
            CheckWhiteBalanceBufferSequence(copyParams.CameraSequence);

            // Receives the white balance buffers, sensor height, mirror flag and stripe offsets,
            // plus the red pixel origin, saturation and shift divider used for demosaicing.
            ImagingCore.CameraStripes.CopyStripeVisionDemosaicingWithWhiteBalance(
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
                s_whiteBalanceBufferPointers, copyParams.SensorHeight, copyParams.MirrorUpDown,
                copyParams.GlobalStripeOffset, copyParams.StripeOffsetArray, copyParams.FirstRedPixelX, copyParams.FirstRedPixelY, 
                copyParams.Saturation, copyParams.WhiteBalanceShiftDivider);
            // Runs after the copy has returned.
            UnlockWhiteBalanceBuffers();
        }
    }
}
