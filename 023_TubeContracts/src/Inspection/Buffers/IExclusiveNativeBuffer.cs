using System;
using System.Drawing;

namespace TubeContracts.Inspection.Buffers
{
    /// <summary>
    /// A pixel buffer in unmanaged memory, optionally a ring of rows: row y lies at
    /// MemoryPtr + ((TopLine + y) &amp; CircularRowsMask) * Stride (mask -1: linear).
    /// </summary>
    public interface IExclusiveNativeBuffer : IDisposable
    {
        IntPtr MemoryPtr { get; }

        int Width { get; }

        int Height { get; }

        int Stride { get; }

        int BytesPerPixel { get; }

        int ColumnsInUse { get; }

        int RowsInUse { get; }

        long TopLine { get; }

        long CircularRowsMask { get; }

        bool IsCircular { get; }

        Bitmap ToBitmap();

        Bitmap ToBitmap(bool asGray);

        Bitmap ToBitmap(int columns, int rows, bool asGray);
    }
}
