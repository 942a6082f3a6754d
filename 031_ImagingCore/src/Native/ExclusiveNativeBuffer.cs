using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ImagingCore;
using TubeContracts.Inspection.Buffers;

namespace Native
{
    /// <summary>
    /// A pixel buffer in unmanaged memory. Rows lie Stride bytes apart; row y of the image in use
    /// is row (TopLine + y) &amp; CircularRowsMask of the allocation, so a circular buffer (a ring of
    /// a power-of-two number of rows) can be read from any line on. A linear buffer has the mask -1.
    /// Views (snapshots) share the memory and the lock of the buffer they are taken from.
    /// </summary>
    public unsafe partial class ExclusiveNativeBuffer : IExclusiveNativeBuffer
    {
        /// <summary>The memory; freed by the owner's Dispose, or once neither the owner nor a view holds it.</summary>
        private sealed class Allocation
        {
            public IntPtr Memory;

            ~Allocation()
            {
                Free();
            }

            public void Free()
            {
                IntPtr p = Interlocked.Exchange(ref Memory, IntPtr.Zero);
                if (p != IntPtr.Zero)
                    Marshal.FreeHGlobal(p);
            }
        }

        private readonly Allocation m_Allocation;
        private readonly bool m_Owner;
        private readonly object m_Lock;

        public string Name { get; }

        public IntPtr MemoryPtr { get; protected set; }

        public int Width { get; protected set; }

        public int Height { get; protected set; }

        public int Stride { get; protected set; }

        public int BytesPerPixel { get; protected set; }

        public bool IsGray => BytesPerPixel == 1;

        public bool IsCircular { get; protected set; }

        public long TopLine { get; set; }

        public long CircularRowsMask { get; protected set; } = -1;

        public int ColumnsInUse { get; set; }

        public int RowsInUse { get; set; }

        /// <summary>Bytes of the allocation (Stride times Height).</summary>
        public long Length => (long)Stride * Height;

        /// <param name="storeAsGray">Kept for the call form; the pixel size alone decides the layout.</param>
        /// <param name="storeAsSingle">Kept for the call form; the pixel size alone decides the layout.</param>
        /// <param name="clear">Fills the new memory with zero.</param>
        public ExclusiveNativeBuffer(string name, int width, int height, int bpp = 4, bool storeAsGray = false, bool storeAsSingle = false, bool clear = true)
            : this(name, width, height, bpp, false, clear)
        {
        }

        /// <summary>A circular buffer gets its rows rounded up to a power of two.</summary>
        public ExclusiveNativeBuffer(string name, int width, int height, bool isCircular, int bpp = 4)
            : this(name, width, height, bpp, isCircular, true)
        {
        }

        public ExclusiveNativeBuffer(int id, int width, int height, bool isCircular)
            : this(id.ToString(), width, height, 4, isCircular, true)
        {
        }

        private ExclusiveNativeBuffer(string name, int width, int height, int bpp, bool isCircular, bool clear)
        {
            // 0 gives an empty buffer (the main memory's stripe buffers when no camera gives a sensor size).
            if (width < 0 || height < 0)
                throw new ArgumentOutOfRangeException(nameof(width), $"{name}: {width} x {height}");
            Name = name;
            if (isCircular)
            {
                int rows = 1;
                while (rows < height)
                    rows <<= 1;
                height = rows;
                CircularRowsMask = rows - 1;
            }
            IsCircular = isCircular;
            Width = width;
            Height = height;
            BytesPerPixel = bpp;
            Stride = (width * bpp + 3) & ~3;
            ColumnsInUse = width;
            RowsInUse = height;
            m_Allocation = new Allocation { Memory = Marshal.AllocHGlobal((IntPtr)Length) };
            m_Owner = true;
            m_Lock = new object();
            MemoryPtr = m_Allocation.Memory;
            if (clear)
                Memory.memset(MemoryPtr.ToPointer(), 0, Length);
        }

        /// <summary>A view on the memory of <paramref name="parent"/>.</summary>
        protected ExclusiveNativeBuffer(ExclusiveNativeBuffer parent, string name)
        {
            Name = name;
            m_Allocation = parent.m_Allocation;
            m_Owner = false;
            m_Lock = parent.m_Lock;
            MemoryPtr = parent.MemoryPtr;
            Width = parent.Width;
            Height = parent.Height;
            Stride = parent.Stride;
            BytesPerPixel = parent.BytesPerPixel;
            IsCircular = parent.IsCircular;
            CircularRowsMask = parent.CircularRowsMask;
            TopLine = parent.TopLine;
            ColumnsInUse = parent.ColumnsInUse;
            RowsInUse = parent.RowsInUse;
        }

        /// <summary>The owner frees the memory; a view lets go of it only.</summary>
        public void Dispose()
        {
            if (m_Owner)
                m_Allocation.Free();
        }

        public override string ToString() => $"{Name} {Width}x{Height}x{BytesPerPixel} ({ColumnsInUse}x{RowsInUse} in use)";

        #region Lock

        /// <summary>Exclusive access between threads; re-entrant, shared with all views of the memory.</summary>
        public void Lock() => Monitor.Enter(m_Lock);

        public void Unlock() => Monitor.Exit(m_Lock);

        /// <summary>Takes the lock if it comes free within <paramref name="milliseconds"/>.</summary>
        public bool TryLock(int milliseconds) => Monitor.TryEnter(m_Lock, milliseconds);

        #endregion

        #region Rows

        /// <summary>Address of row y of the image in use (TopLine and ring applied).</summary>
        public byte* Row(long y) => RowOf(this, y);

        internal static byte* RowOf(IExclusiveNativeBuffer b, long y)
            => (byte*)b.MemoryPtr.ToPointer() + ((b.TopLine + y) & b.CircularRowsMask) * b.Stride;

        /// <summary>32-bit cells addressed as [column, row], e.g. integral images.</summary>
        public Int32Cells Int32 => new Int32Cells(this);

        public readonly struct Int32Cells
        {
            private readonly ExclusiveNativeBuffer m_Buffer;

            internal Int32Cells(ExclusiveNativeBuffer buffer) => m_Buffer = buffer;

            public int this[int x, int y] => ((int*)m_Buffer.Row(y))[x];
        }

        #endregion

        #region Views

        /// <summary>Rows startRow .. startRow + rows - 1 as a view; on a ring, they may wrap the end.</summary>
        public ExclusiveNativeSnapshootBuffer CreateSnapShot(long startRow, int rows)
            => IsCircular ? CreateCircularSnapShot(startRow, rows) : new ExclusiveNativeSnapshootBuffer(this, startRow, rows, false);

        /// <summary>A ring view from line <paramref name="startLine"/> on (any line number; the ring mask wraps it).</summary>
        public ExclusiveNativeSnapshootBuffer CreateCircularSnapShot(long startLine, int rows)
            => new ExclusiveNativeSnapshootBuffer(this, startLine, rows, true);

        /// <summary>A buffer on the same memory, from row <paramref name="startRow"/> and column <paramref name="xOffset"/> on.</summary>
        public ExclusiveNativeBuffer CreateBasedSnapshot(long startRow, int rows, int xOffset = 0)
        {
            var view = new ExclusiveNativeBuffer(this, Name + ".based");
            view.SetWindow(startRow, rows, IsCircular);
            view.MemoryPtr += xOffset * BytesPerPixel;
            view.Width = Width - xOffset;
            view.ColumnsInUse = Math.Max(0, ColumnsInUse - xOffset);
            return view;
        }

        /// <summary>Places the view's row 0 at row <paramref name="startRow"/> of the parent.</summary>
        protected void SetWindow(long startRow, int rows, bool circular)
        {
            if (circular)
            {
                if (!IsCircular)
                {
                    if ((Height & (Height - 1)) != 0)
                        throw new InvalidOperationException($"{Name}: a ring needs a power-of-two height, not {Height}");
                    CircularRowsMask = Height - 1;
                    IsCircular = true;
                }
                TopLine += startRow;
            }
            else
            {
                if (startRow < 0 || startRow + rows > Height)
                    throw new ArgumentOutOfRangeException(nameof(startRow), $"{Name}: rows {startRow}+{rows} of {Height}");
                MemoryPtr = (IntPtr)Row(startRow);
                TopLine = 0;
            }
            Height = rows;
            RowsInUse = rows;
        }

        /// <summary>A new buffer of the same geometry (not circular), zeroed.</summary>
        public ExclusiveNativeBuffer CloneEmpty()
            => new ExclusiveNativeBuffer(Name + ".clone", Width, Height, BytesPerPixel) { ColumnsInUse = ColumnsInUse, RowsInUse = RowsInUse };

        #endregion

        #region Clear, fill, draw

        public void Clear() => Clear(0);

        /// <summary>Sets every byte of every row.</summary>
        public void Clear(byte value)
        {
            for (int y = 0; y < Height; y++)
                Memory.memset(Row(y), value, Width * BytesPerPixel);
        }

        /// <summary>Sets every byte of the pixels of <paramref name="rect"/>, clipped to the buffer.</summary>
        public void Clear(Rectangle rect, byte value) => FillRect(rect, value);

        /// <summary>Sets every byte of the rows in use.</summary>
        public void ClearUsedLines()
        {
            for (int y = 0; y < RowsInUse; y++)
                Memory.memset(Row(y), 0, Width * BytesPerPixel);
        }

        /// <summary>Sets every byte of the rows in use to <paramref name="value"/>.</summary>
        public void Fill(int value)
        {
            for (int y = 0; y < RowsInUse; y++)
                Memory.memset(Row(y), (byte)value, Width * BytesPerPixel);
        }

        /// <summary>Writes the outline of <paramref name="rect"/> (moved down by yOffset), thickness pixels wide, gray into every byte of a pixel; clipped to the buffer.</summary>
        public void DrawRectangleCompact(Rectangle rect, int yOffset, int thickness, byte gray)
        {
            rect.Offset(0, yOffset);
            for (int t = 0; t < Math.Max(1, thickness); t++)
            {
                var r = Rectangle.Inflate(rect, -t, -t);
                if (r.Width <= 0 || r.Height <= 0)
                    break;
                FillRect(new Rectangle(r.Left, r.Top, r.Width, 1), gray);
                FillRect(new Rectangle(r.Left, r.Bottom - 1, r.Width, 1), gray);
                FillRect(new Rectangle(r.Left, r.Top, 1, r.Height), gray);
                FillRect(new Rectangle(r.Right - 1, r.Top, 1, r.Height), gray);
            }
        }

        private void FillRect(Rectangle r, byte gray)
        {
            r.Intersect(new Rectangle(0, 0, Width, Height));
            for (int y = r.Top; y < r.Bottom; y++)
                Memory.memset(Row(y) + r.Left * BytesPerPixel, gray, r.Width * BytesPerPixel);
        }

        #endregion

        #region Copy

        /// <summary>Copies the rows of an equal-sized buffer into this one.</summary>
        public void CopyContent(IExclusiveNativeBuffer src)
        {
            CopyRows(src, this, 0, 0, Math.Min(src.Stride, Stride), Math.Min(src.Height, Height));
            ColumnsInUse = src.ColumnsInUse;
            RowsInUse = src.RowsInUse;
        }

        /// <summary>Copies Stride times Height bytes from <paramref name="src"/> into the allocation.</summary>
        public void FromIntPtr(IntPtr src)
        {
            for (int y = 0; y < Height; y++)
                Memory.memcpy((IntPtr)Row(y), src + y * Stride, (ulong)Stride);
        }

        /// <summary>Copies the rows in use of <paramref name="src"/> into this buffer from row <paramref name="yOffset"/> on.</summary>
        public void CopyLines(IExclusiveNativeBuffer src, long yOffset)
        {
            int bytes = Math.Min(src.ColumnsInUse * src.BytesPerPixel, Stride);
            for (int y = 0; y < src.RowsInUse; y++)
                Memory.memcpy((IntPtr)Row(yOffset + y), (IntPtr)RowOf(src, y), (ulong)bytes);
        }

        /// <summary>Copies <paramref name="rect"/> of this buffer, row by row, packed (rect.Width pixels a row) to <paramref name="dest"/>.</summary>
        public void GetRectangle(Rectangle rect, IntPtr dest)
        {
            int bytes = rect.Width * BytesPerPixel;
            for (int y = 0; y < rect.Height; y++)
                Memory.memcpy(dest + y * bytes, (IntPtr)(Row(rect.Top + y) + rect.Left * BytesPerPixel), (ulong)bytes);
        }

        /// <summary>Copies <paramref name="rect"/> of this buffer to the same place in <paramref name="dest"/>.</summary>
        public void CopyRectangle(ExclusiveNativeBuffer dest, Rectangle rect) => CopyRectangle(this, dest, rect, 0);

        /// <summary>Copies <paramref name="rect"/> of the destination's coordinates from <paramref name="src"/> moved right by regX.</summary>
        public static void CopyRectangle(IExclusiveNativeBuffer src, ExclusiveNativeBuffer dest, Rectangle rect, int regX)
        {
            int bpp = dest.BytesPerPixel;
            rect.Intersect(new Rectangle(0, 0, dest.Width, dest.Height));
            rect.Intersect(new Rectangle(-regX, 0, src.Width, src.Height));
            for (int y = rect.Top; y < rect.Bottom; y++)
                Memory.memcpy((IntPtr)(dest.Row(y) + rect.Left * bpp), (IntPtr)(RowOf(src, y) + (rect.Left + regX) * bpp), (ulong)(rect.Width * bpp));
        }

        /// <summary>Copies the image in use of <paramref name="src"/> to <paramref name="dest"/>, which takes on its size in use.</summary>
        public static void CloneData(IExclusiveNativeBuffer src, ExclusiveNativeBuffer dest) => CloneData(src, dest, 0);

        /// <summary>As <see cref="CloneData(IExclusiveNativeBuffer, ExclusiveNativeBuffer)"/>, reading the source from column regX on.</summary>
        public static void CloneData(IExclusiveNativeBuffer src, ExclusiveNativeBuffer dest, int regX)
        {
            int columns = Math.Min(src.ColumnsInUse, dest.Width);
            int rows = Math.Min(src.RowsInUse, dest.Height);
            int bpp = dest.BytesPerPixel;
            int x0 = Math.Max(0, regX), skip = x0 - regX;
            int bytes = Math.Max(0, Math.Min(columns - skip, src.Width - x0)) * bpp;
            for (int y = 0; y < rows; y++)
            {
                byte* d = dest.Row(y);
                Memory.memset(d, 0, columns * bpp);
                Memory.memcpy((IntPtr)(d + skip * bpp), (IntPtr)(RowOf(src, y) + x0 * bpp), (ulong)bytes);
            }
            dest.ColumnsInUse = columns;
            dest.RowsInUse = rows;
        }

        /// <summary>Downsamples by taking every <paramref name="subsamplingH"/>-th pixel of every <paramref name="subsamplingV"/>-th row.</summary>
        public static void CloneData(IExclusiveNativeBuffer src, ExclusiveNativeBuffer dest, int subsamplingH, int subsamplingV)
        {
            if (subsamplingH <= 1 && subsamplingV <= 1)
            {
                CloneData(src, dest);
                return;
            }
            int bpp = dest.BytesPerPixel;
            int columns = Math.Min(src.ColumnsInUse / subsamplingH, dest.Width);
            int rows = Math.Min(src.RowsInUse / subsamplingV, dest.Height);
            for (int y = 0; y < rows; y++)
            {
                byte* s = RowOf(src, (long)y * subsamplingV);
                byte* d = dest.Row(y);
                for (int x = 0; x < columns; x++)
                    for (int c = 0; c < bpp; c++)
                        d[x * bpp + c] = s[x * subsamplingH * bpp + c];
            }
            dest.ColumnsInUse = columns;
            dest.RowsInUse = rows;
        }

        /// <summary>Copies the rows in use, whole rows, each side through its own TopLine and ring.</summary>
        public static void CloneDataBlock2Memory(IExclusiveNativeBuffer src, IExclusiveNativeBuffer dest)
            => CopyRows(src, dest, 0, 0, Math.Min(src.Stride, dest.Stride), Math.Min(src.RowsInUse, dest.Height));

        private static void CopyRows(IExclusiveNativeBuffer src, IExclusiveNativeBuffer dest, long srcRow, long destRow, int bytes, int rows)
        {
            for (int y = 0; y < rows; y++)
                Memory.memcpy((IntPtr)RowOf(dest, destRow + y), (IntPtr)RowOf(src, srcRow + y), (ulong)bytes);
        }

        /// <summary>Nearest-neighbour upsampling of <paramref name="src"/> by the factors, written from row <paramref name="yOffset"/> on.</summary>
        public void UpsampleNN(IExclusiveNativeBuffer src, long yOffset, int factorH, int factorV)
        {
            int bpp = BytesPerPixel;
            int columns = Math.Min(src.ColumnsInUse * factorH, Width);
            int rows = src.RowsInUse * factorV;
            for (int y = 0; y < rows; y++)
            {
                byte* s = RowOf(src, y / factorV);
                byte* d = Row(yOffset + y);
                for (int x = 0; x < columns; x++)
                    for (int c = 0; c < bpp; c++)
                        d[x * bpp + c] = s[x / factorH * bpp + c];
            }
            ColumnsInUse = columns;
            RowsInUse = Math.Min(rows, Height);
        }

        #endregion

        #region Bitmap

        public static ExclusiveNativeBuffer CreateFromBitmap(Bitmap bitmap)
        {
            var buffer = new ExclusiveNativeBuffer("FromBitmap", bitmap.Width, bitmap.Height, 4);
            buffer.FromBitmap(bitmap);
            return buffer;
        }

        /// <summary>
        /// Takes the pixels of <paramref name="bitmap"/> (4-byte BGRA; a 1-byte buffer keeps the
        /// luminance). The size in use becomes the bitmap's, clipped to the buffer, unless
        /// <paramref name="keepSizeInUse"/>.
        /// </summary>
        public void FromBitmap(Bitmap bitmap, bool keepSizeInUse = false)
        {
            int columns = Math.Min(bitmap.Width, Width), rows = Math.Min(bitmap.Height, Height);
            var data = bitmap.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < rows; y++)
                {
                    byte* s = (byte*)data.Scan0 + (long)y * data.Stride;
                    byte* d = Row(y);
                    if (BytesPerPixel == 4)
                        Memory.memcpy((IntPtr)d, (IntPtr)s, (ulong)(columns * 4));
                    else
                        for (int x = 0; x < columns; x++)
                            d[x * BytesPerPixel] = (byte)((s[4 * x] * 29 + s[4 * x + 1] * 150 + s[4 * x + 2] * 77) >> 8);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            if (!keepSizeInUse)
            {
                ColumnsInUse = columns;
                RowsInUse = rows;
            }
        }

        public Bitmap ToBitmap() => ToBitmap(ColumnsInUse, RowsInUse, IsGray);

        public Bitmap ToBitmap(bool asGray) => ToBitmap(ColumnsInUse, RowsInUse, asGray);

        /// <summary>
        /// The image in use as a bitmap: 8-bit gray (first byte of each pixel) or 32-bit; alpha
        /// is kept with <paramref name="applyMask"/>, else the bitmap is opaque.
        /// </summary>
        public Bitmap ToBitmap(bool asGray, bool applyMask) => ToBitmap(ColumnsInUse, RowsInUse, asGray, applyMask, false);

        public Bitmap ToBitmap(int columns, int rows, bool asGray) => ToBitmap(columns, rows, asGray, false, false);

        private Bitmap ToBitmap(int columns, int rows, bool asGray, bool applyMask, bool bytePlane)
        {
            columns = Math.Max(1, Math.Min(columns, Width));
            rows = Math.Max(1, rows);
            var bmp = new Bitmap(columns, rows, asGray ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb);
            if (asGray)
            {
                var palette = bmp.Palette;
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                bmp.Palette = palette;
            }
            var data = bmp.LockBits(new Rectangle(0, 0, columns, rows), ImageLockMode.WriteOnly, bmp.PixelFormat);
            try
            {
                for (int y = 0; y < rows; y++)
                {
                    byte* s = Row(y);
                    byte* d = (byte*)data.Scan0 + (long)y * data.Stride;
                    for (int x = 0; x < columns; x++)
                    {
                        byte* p = s + x * BytesPerPixel;
                        if (asGray)
                            d[x] = bytePlane ? s[x] : p[0];
                        else if (BytesPerPixel == 4)
                            ((uint*)d)[x] = applyMask ? *(uint*)p : *(uint*)p | 0xFF000000u;
                        else
                            ((uint*)d)[x] = 0xFF000000u | (uint)(p[0] * 0x010101);
                    }
                }
            }
            finally
            {
                bmp.UnlockBits(data);
            }
            return bmp;
        }

        /// <summary>A byte plane (one byte a pixel, rows Stride apart, as the byte kernels write it) as 8-bit gray.</summary>
        public Bitmap AsGrayscaleToBitmap(bool fullHeight) => ToBitmap(ColumnsInUse, fullHeight ? Height : RowsInUse, true, false, true);

        /// <summary>Saves the image in use as a bitmap file into <paramref name="directory"/>.</summary>
        public void SaveBuffer(string directory, string fileName)
        {
            Directory.CreateDirectory(directory);
            using (var bmp = ToBitmap())
                bmp.Save(Path.Combine(directory, fileName), ImageFormat.Bmp);
        }

        #endregion
    }
}
