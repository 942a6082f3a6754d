using System;
using System.Drawing;

namespace Native
{
    /// <summary>
    /// A view of rows of a buffer, on its memory (not owned). Taken from a ring, row y is ring row
    /// (TopLine + y) &amp; CircularRowsMask, so a snapshot may wrap the end of the ring.
    /// </summary>
    public class ExclusiveNativeSnapshotBuffer : ExclusiveNativeBuffer, TubeContracts.Inspection.Buffers.IExclusiveNativeSnapshotBuffer
    {
        internal ExclusiveNativeSnapshotBuffer(ExclusiveNativeBuffer parent, long startRow, int rows, bool circular)
            : base(parent, parent.Name + ".snapshot")
        {
            SetWindow(startRow, rows, circular);
        }

        /// <summary>Moves the view down by <paramref name="rows"/> rows (up if negative).</summary>
        public void Shift(int rows)
        {
            if (IsCircular)
                TopLine += rows;
            else
                MemoryPtr += rows * Stride;
        }

        /// <summary>The ring row <paramref name="offset"/> rows below <paramref name="topLine"/>, wrapped round the ring.</summary>
        public long ApplyOffset(long topLine, int offset) => (topLine + offset) & CircularRowsMask;

        /// <summary>The snapshot narrowed to <paramref name="rect"/> (same memory).</summary>
        public ExclusiveNativeBuffer Crop(Rectangle rect)
        {
            var view = CreateBasedSnapshot(rect.Top, rect.Height, rect.Left);
            view.ColumnsInUse = rect.Width;
            return view;
        }
    }

    /// <summary>The snapshot under the name the repeat pipeline gives it.</summary>
    public class ExclusiveNativeSnapshootBuffer : ExclusiveNativeSnapshotBuffer
    {
        internal ExclusiveNativeSnapshootBuffer(ExclusiveNativeBuffer parent, long startRow, int rows, bool circular)
            : base(parent, startRow, rows, circular)
        {
        }
    }
}
