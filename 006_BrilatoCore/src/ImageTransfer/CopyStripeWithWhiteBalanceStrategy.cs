/*
 * Base of the white balance copy strategies. It keeps a 16-slot static table of white balance
 * buffers and their memory pointers, shared by every subclass and instance. Subclasses fill the
 * table for their camera sequence before a native copy and call the unlock step after it.
 */
using System;
using Native;

namespace Brilato.Core.ImageTransfer
{
    internal abstract class CopyStripeWithWhiteBalanceStrategy : ICopyStripeStrategy
    {
        /// <summary>
        /// The pointer array is handed straight to the native routines; its slots match
        /// s_whiteBalanceBuffers by camera ID.
        /// </summary>
        protected static readonly IntPtr[] s_whiteBalanceBufferPointers = new IntPtr[16];
        protected static readonly ExclusiveNativeBuffer[] s_whiteBalanceBuffers = new ExclusiveNativeBuffer[16];

        public static void CheckWhiteBalanceBufferSequence(int[] camSequence)
        {
            foreach (var camId in camSequence)
            {
                // The per-camera flag chooses the shadow buffer or the main buffer; camera ID 3,
                // for example, fills slot 3 of both arrays.
                s_whiteBalanceBuffers[camId] =
                    tsProductionData.Instance.UseWhiteBalanceShadowBuffer[camId]
                    ? tsMemory.Instance.WhiteBalanceShadowBuffer[camId]
                    : tsMemory.Instance.WhiteBalanceBuffer[camId];

                s_whiteBalanceBufferPointers[camId] = s_whiteBalanceBuffers[camId].MemoryPtr;
            }
        }

        public static void UnlockWhiteBalanceBuffers()
        {
            // Walks the slots in order and returns at the first slot that has never been filled.
            foreach (var buffer in s_whiteBalanceBuffers)
            {
                if (buffer == null)
                {
                    return;
                }
            }
        }

        public abstract void Copy(
            ExclusiveNativeSnapshotBuffer ringBuffer, long[] topLines,
            IntPtr[] dmaBuffers, int[] stripeWidths, CopyStripeParameters copyParams);
    }
}
