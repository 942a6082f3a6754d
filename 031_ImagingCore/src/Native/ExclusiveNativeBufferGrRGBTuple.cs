/*
 * Holds the separate native channel planes of one image and converts between planes and bitmaps.
 * ExclusiveNativeBufferGrRGBTuple allocates five planes of the same size and keeps their used
 * extents in step. It copies, clones, saves and disposes them plane by plane in one fixed order.
 * ExclusiveNativeBufferRGBTuple holds three planes. Its static helpers read signed byte planes as
 * 0..255, then write them either into an Int32 gray plane or, through one shared pixel writer,
 * into a 32-bit ARGB bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Native
{
    /// <summary>Channel planes of one image: gray, a second gray plane (mGray) and red, green, blue; 4 bytes a pixel each.</summary>
    public class ExclusiveNativeBufferGrRGBTuple : IDisposable
    {
        public ExclusiveNativeBuffer Gray { get; }
        public ExclusiveNativeBuffer mGray { get; }
        public ExclusiveNativeBuffer R { get; }
        public ExclusiveNativeBuffer G { get; }
        public ExclusiveNativeBuffer B { get; }

        /// <summary>
        /// A new array is built on every call, always in the order Gray, mGray, R, G, B;
        /// CopyRectangle and Clone pair source and destination planes by index, so both sides rely
        /// on this order.
        /// </summary>
        private ExclusiveNativeBuffer[] Planes => new[] { Gray, mGray, R, G, B };

        /// <summary>
        /// Each plane's name is the given name plus a suffix, e.g. "cam" gives "cam.Gray" and
        /// "cam.R".
        /// </summary>
        public ExclusiveNativeBufferGrRGBTuple(string name, int width, int height)
        {
            Gray = new ExclusiveNativeBuffer(name + ".Gray", width, height);
            mGray = new ExclusiveNativeBuffer(name + ".mGray", width, height);
            R = new ExclusiveNativeBuffer(name + ".R", width, height);
            G = new ExclusiveNativeBuffer(name + ".G", width, height);
            B = new ExclusiveNativeBuffer(name + ".B", width, height);
        }

        /// <summary>
        /// The getter reports only Gray's value, while the setter writes all five planes, so
        /// assigning through this property is what keeps the planes in step.
        /// </summary>
        public int ColumnsInUse
        {
            get => Gray.ColumnsInUse;
            set { foreach (var p in Planes) p.ColumnsInUse = value; }
        }

        public int RowsInUse
        {
            get => Gray.RowsInUse;
            set { foreach (var p in Planes) p.RowsInUse = value; }
        }

        /// <summary>Copies <paramref name="rect"/> of every plane to the same place in <paramref name="dest"/>.</summary>
        public void CopyRectangle(ExclusiveNativeBufferGrRGBTuple dest, Rectangle rect)
        {
            var d = dest.Planes;
            var s = Planes;
            // Plane i of this tuple goes to plane i of dest, so Gray goes to Gray, R to R, and so
            // on.
            for (int i = 0; i < s.Length; i++)
                s[i].CopyRectangle(d[i], rect);
        }

        /// <summary>Copies every plane into <paramref name="dest"/>.</summary>
        public void Clone(ExclusiveNativeBufferGrRGBTuple dest)
        {
            var d = dest.Planes;
            var s = Planes;
            for (int i = 0; i < s.Length; i++)
                ExclusiveNativeBuffer.CloneData(s[i], d[i]);
        }

        public void SaveRGBBuffers(string directory, string redFile, string greenFile, string blueFile)
        {
            R.SaveBuffer(directory, redFile);
            G.SaveBuffer(directory, greenFile);
            B.SaveBuffer(directory, blueFile);
        }

        /// <summary>Saves each plane; <paramref name="fileFormat"/> gets the plane name for {0}.</summary>
        public void SaveMultichannelColorBuffers(string directory, string fileFormat)
        {
            Gray.SaveBuffer(directory, string.Format(fileFormat, "Gray"));
            mGray.SaveBuffer(directory, string.Format(fileFormat, "mGray"));
            // With fileFormat "img_{0}.raw" the red plane is saved as "img_R.raw", and the other
            // planes likewise.
            SaveRGBBuffers(directory, string.Format(fileFormat, "R"), string.Format(fileFormat, "G"), string.Format(fileFormat, "B"));
        }

        public void Dispose()
        {
            foreach (var p in Planes)
                p.Dispose();
        }
    }

    /// <summary>Red, green and blue planes of one image, 4 bytes a pixel each.</summary>
    public class ExclusiveNativeBufferRGBTuple : IDisposable
    {
        public ExclusiveNativeBuffer R { get; }
        public ExclusiveNativeBuffer G { get; }
        public ExclusiveNativeBuffer B { get; }

        public ExclusiveNativeBufferRGBTuple(string name, int width, int height)
        {
            R = new ExclusiveNativeBuffer(name + ".R", width, height);
            G = new ExclusiveNativeBuffer(name + ".G", width, height);
            B = new ExclusiveNativeBuffer(name + ".B", width, height);
        }

        /// <summary>
        /// The id is turned into its decimal string and used as the name prefix.
        /// </summary>
        public ExclusiveNativeBufferRGBTuple(int id, int width, int height)
            : this(id.ToString(), width, height)
        {
        }

        public void Dispose()
        {
            R.Dispose();
            G.Dispose();
            B.Dispose();
        }

        /// <summary>
        /// The XOR flips bit 7 of the stored byte, so a signed 0 reads as 128 and the signed range
        /// maps onto 0..255.
        /// </summary>
        private static unsafe int Unsigned(ExclusiveNativeBuffer plane, int x, int y) => plane.Row(y)[x] ^ 0x80;

        /// <summary>
        /// Gray (the mean of the signed byte planes, or with <paramref name="weighted"/> 1 the
        /// luminance) as one Int32 0..255 a pixel, rows from <paramref name="firstRow"/> on.
        /// </summary>
        public static unsafe void CreateInt32GrayscaleFromChannelsSignedByte(ExclusiveNativeBuffer target, int columns, int rows, int firstRow,
            ExclusiveNativeBuffer r, ExclusiveNativeBuffer g, ExclusiveNativeBuffer b, int weighted = 0)
        {
            // Here rows is the end row (exclusive), not a count: only rows firstRow..rows-1 are
            // written, and earlier rows of target keep their contents.
            for (int y = firstRow; y < rows; y++)
            {
                int* d = (int*)target.Row(y);
                // Both branches round to nearest. For R=255, G=0, B=0 the weighted form gives
                // (76245+500)/1000 = 76, and the mean gives (255+1)/3 = 85.
                for (int x = 0; x < columns; x++)
                    d[x] = weighted == 1
                        ? (299 * Unsigned(r, x, y) + 587 * Unsigned(g, x, y) + 114 * Unsigned(b, x, y) + 500) / 1000
                        : (Unsigned(r, x, y) + Unsigned(g, x, y) + Unsigned(b, x, y) + 1) / 3;
            }
            // RowsInUse is set to the end row, not to rows - firstRow, so it counts from row 0 of
            // the target.
            target.ColumnsInUse = columns;
            target.RowsInUse = rows;
        }

        /// <summary>Int32 values (clamped to 0..255) as a gray 32-bit bitmap.</summary>
        public static unsafe Bitmap CreateBitmapFromChannelsInt32(int columns, int rows, int firstRow, ExclusiveNativeBuffer values)
            => Create(columns, rows, firstRow, (x, y) => { int v = Math.Max(0, Math.Min(255, ((int*)values.Row(y))[x])); return (v, v, v); });

        /// <summary>Signed byte planes as a 32-bit colour bitmap.</summary>
        public static Bitmap CreateBitmapFromChannelsSignedByte(int columns, int rows, int firstRow, ExclusiveNativeBuffer r, ExclusiveNativeBuffer g, ExclusiveNativeBuffer b)
            => Create(columns, rows, firstRow, (x, y) => (Unsigned(r, x, y), Unsigned(g, x, y), Unsigned(b, x, y)));

        private static unsafe Bitmap Create(int columns, int rows, int firstRow, Func<int, int, (int r, int g, int b)> pixel)
        {
            // The bitmap only holds the written rows: source row y becomes bitmap row y -
            // firstRow, e.g. firstRow 10 and rows 50 give a bitmap 40 high.
            var bmp = new Bitmap(columns, rows - firstRow, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = firstRow; y < rows; y++)
            {
                // The row offset is multiplied in long, so large bitmaps do not overflow int
                // before the pointer is formed.
                uint* d = (uint*)((byte*)data.Scan0 + (long)(y - firstRow) * data.Stride);
                for (int x = 0; x < columns; x++)
                {
                    var (red, green, blue) = pixel(x, y);
                    // Alpha is set fully opaque, with red in bits 16-23, green in 8-15 and blue in
                    // 0-7. Each channel is taken to be within 0..255; a larger value would spill
                    // into the next channel.
                    d[x] = 0xFF000000u | (uint)(red << 16 | green << 8 | blue);
                }
            }
            // The pixels written through Scan0 belong to the bitmap only once the bits are
            // unlocked.
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
