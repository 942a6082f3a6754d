/*
 * Copies stripes without vision processing or white balance. UpdateStrategy picks it when direct
 * debayering, white balance and vision are all off.
 */
using System;
using Native;
using TubeSpeedBaseAlgorithms;

namespace Brilato.Core.ImageTransfer
{
    internal class CopyStripeSimple : ICopyStripeStrategy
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

            // Must run before LeftPaddings is read, or a null padding array would reach the native
            // call.
            copyParams.CheckLeftPaddings();

            // Passes only the first entry of the skip-lines setting, one value for all cameras,
            // while the vision variants pass the whole array.
            nqBaseAlgorithms.CopyStripe(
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
                tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe[0]
            );
        }
    }
}
