using System;
using Native;

namespace Brilato.Core
{
    /// <summary>
    /// Copies between the program's native image buffers.
    /// </summary>
    public static unsafe partial class nqUtilities
    {
        /// <summary>
        /// Stacks the rows in use of <paramref name="src"/> <paramref name="times"/> times into
        /// <paramref name="dest"/> from row 0 on, <paramref name="columnsInUse"/> pixels of each row.
        /// </summary>
        public static void CopyBufferNTimesLength(ExclusiveNativeBuffer src, ExclusiveNativeBuffer dest, int times, int columnsInUse)
        {
            int rows = src.RowsInUse;
            long bytes = Math.Min((long)columnsInUse * dest.BytesPerPixel, dest.Stride);
            for (int k = 0; k < times; k++)
                for (int y = 0; y < rows; y++)
                    Buffer.MemoryCopy(src.Row(y), dest.Row((long)k * rows + y), dest.Stride, bytes);
            dest.ColumnsInUse = columnsInUse;
        }

        /// <summary>
        /// Copies the image in use of <paramref name="src"/> (through its ring) to the start of
        /// <paramref name="dest"/>, which takes on its size in use.
        /// </summary>
        public static void CopyBufferDataOnly(ExclusiveNativeBuffer src, ExclusiveNativeBuffer dest)
            => ExclusiveNativeBuffer.CloneData(src, dest);
    }
}
