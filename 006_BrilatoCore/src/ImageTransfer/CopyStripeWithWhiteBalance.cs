/*
 * Copies stripes with white balance but without the vision path. UpdateStrategy picks it when
 * white balance is on and direct debayering and vision are off. The shared buffer pointers are
 * prepared for the camera sequence before the native call.
 */
using System;
using Native;
using TubeSpeedBaseAlgorithms;

namespace Brilato.Core.ImageTransfer
{
    internal class CopyStripeWithWhiteBalance : CopyStripeWithWhiteBalanceStrategy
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
            // Refreshes the pointer slots for the cameras in the current sequence; slots of other
            // cameras keep their earlier values.
            CheckWhiteBalanceBufferSequence(copyParams.CameraSequence);

            // Like CopyStripeSimple, only the first skip-lines entry is passed, here with the
            // white balance buffer pointers and offsets added.
            nqBaseAlgorithms.CopyStripeWithWhiteBalance(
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
                tsProductionData.Instance.NumberOfLinesToSkipFromTopDuringCopyStripe[0],
                s_whiteBalanceBufferPointers, copyParams.SensorHeight, copyParams.MirrorUpDown, copyParams.GlobalStripeOffset,
                copyParams.StripeOffsetArray, copyParams.WhiteBalanceShiftDivider
            );
            // Reached after the native copy returns.
            UnlockWhiteBalanceBuffers();
        }
    }
}
