namespace Native
{
    public unsafe partial class ExclusiveNativeBuffer
    {
        /// <summary>
        /// Writes the byte plane (one byte a pixel, rows Stride apart, as the byte kernels write it)
        /// into the 32-bit buffer as opaque gray pixels, over the columns and rows in use; the
        /// target takes that size in use.
        /// </summary>
        public void CopyTo32Gray(ExclusiveNativeBuffer target)
        {
            int columns = System.Math.Min(ColumnsInUse, target.Width);
            int rows = System.Math.Min(RowsInUse, target.Height);
            for (int y = 0; y < rows; y++)
            {
                byte* s = Row(y);
                uint* d = (uint*)target.Row(y);
                for (int x = 0; x < columns; x++)
                {
                    d[x] = 0xFF000000u | (uint)(s[x] * 0x010101);
                }
            }
            target.ColumnsInUse = columns;
            target.RowsInUse = rows;
        }
    }
}
