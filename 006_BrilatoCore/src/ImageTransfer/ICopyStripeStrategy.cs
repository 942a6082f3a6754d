/*
 * Strategy that copies stripes between a snapshot ring buffer and DMA buffers using per-stripe top
 * lines and widths.
 */
using Native;
using System;

namespace Brilato.Core.ImageTransfer {
  interface ICopyStripeStrategy {
    void Copy(ExclusiveNativeSnapshotBuffer ringBuffer, Int64[] topLines, IntPtr[] dmaBuffers, Int32[] stripeWidths, CopyStripeParameters copyParams);
  }
}
