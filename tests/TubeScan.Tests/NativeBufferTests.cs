/*
 * Tests ExclusiveNativeBuffer: unsafe row access, circular snapshots over ring buffers, copying
 * between buffers, bitmap conversion and a run-length coded mask stream. NumberedRing marks each
 * ring row with its own index, so a test can tell which physical row a snapshot row lands on.
 * Values are read through Row(y), MemoryPtr and the Int32[x, y] indexer.
 */
using System.Drawing;
using System.Linq;
using Native;
using Xunit;

namespace TubeScan.Tests
{
    public unsafe class NativeBufferTests
    {
        /// <summary>Writes the row index into the first Int32 of every ring row.</summary>
        private static ExclusiveNativeBuffer NumberedRing(int rows)
        {
            // The last argument marks the buffer as a ring, which CreateCircularSnapShot needs.
            var ring = new ExclusiveNativeBuffer("ring", 4, rows, true);
            for (int y = 0; y < ring.Height; y++)
                *(int*)ring.Row(y) = y;
            return ring;
        }

        [Fact]
        public void CircularSnapshotWrapsTheEndOfTheRing()
        {
            using (var ring = NumberedRing(16))
            {
                // line 1000 lies at ring row 1000 & 15 = 8; the 12 rows run 8..15, 0..3
                var snapshot = ring.CreateCircularSnapShot(1000, 12);
                // For a 16-row ring the mask is 16 - 1 = 15, which maps any line number to a ring
                // row.
                Assert.Equal(15, snapshot.CircularRowsMask);
                // Snapshot rows 0, 7, 8 and 11 map to ring rows 8, 15, 0 and 3.
                Assert.Equal(new[] { 8, 15, 0, 3 }, new[] { 0, 7, 8, 11 }.Select(y => *(int*)snapshot.Row(y)));
                snapshot.Shift(-9);
                Assert.Equal(15, *(int*)snapshot.Row(0));
            }
        }

        [Fact]
        public void CloneDataReadsAWrappingSnapshotIntoALinearBuffer()
        {
            using (var ring = NumberedRing(8))
            using (var copy = new ExclusiveNativeBuffer("copy", 4, 8))
            {
                ExclusiveNativeBuffer.CloneData(ring.CreateCircularSnapShot(6, 4), copy);
                Assert.Equal(4, copy.RowsInUse);
                Assert.Equal(new[] { 6, 7, 0, 1 }, new[] { 0, 1, 2, 3 }.Select(y => copy.Int32[0, y]));
            }
        }

        [Fact]
        public void BasedSnapshotOfALinearBufferStartsAtItsRowAndColumn()
        {
            using (var buffer = new ExclusiveNativeBuffer("b", 4, 4))
            {
                ((int*)buffer.Row(3))[2] = 42;
                // The view's first element must be the value at row 3, Int32 index 2, and the view
                // reports 2 columns in use.
                var view = buffer.CreateBasedSnapshot(3, 1, 2);
                Assert.Equal(42, *(int*)view.MemoryPtr);
                Assert.Equal(2, view.ColumnsInUse);
            }
        }

        [Fact]
        public void CopyRectangleCopiesOnlyTheRectangleShiftedByRegX()
        {
            using (var src = new ExclusiveNativeBuffer("s", 6, 4))
            using (var dst = new ExclusiveNativeBuffer("d", 6, 4))
            {
                // Fill(1) sets every byte to 1, so any Int32 read from src is 0x01010101.
                src.Fill(1);
                ((int*)src.Row(1))[3] = 7;
                // The rectangle is in destination coordinates, and the source is read 2 further
                // right. So src (3,1), which holds 7, lands at dst (1,1), and dst (2,2) takes src
                // (4,2). Cells outside the rectangle stay 0.
                ExclusiveNativeBuffer.CopyRectangle(src, dst, new Rectangle(1, 1, 2, 2), 2);
                Assert.Equal(7, dst.Int32[1, 1]);
                Assert.Equal(0x01010101, dst.Int32[2, 2]);
                Assert.Equal(0, dst.Int32[3, 1]);
                Assert.Equal(0, dst.Int32[0, 0]);
            }
        }

        [Fact]
        public void BitmapRoundTripKeepsPixels()
        {
            using (var bmp = new Bitmap(5, 3))
            {
                bmp.SetPixel(4, 2, Color.FromArgb(255, 10, 20, 30));
                bmp.SetPixel(0, 0, Color.FromArgb(255, 200, 100, 50));
                // The buffer is bigger than the 5x3 bitmap; FromBitmap sets the in-use size, and
                // ToBitmap returns only that part.
                using (var buffer = new ExclusiveNativeBuffer("b", 8, 4))
                {
                    buffer.FromBitmap(bmp);
                    Assert.Equal(new Size(5, 3), new Size(buffer.ColumnsInUse, buffer.RowsInUse));
                    using (var back = buffer.ToBitmap())
                    {
                        Assert.Equal(new Size(5, 3), back.Size);
                        Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), back.GetPixel(4, 2).ToArgb());
                        Assert.Equal(Color.FromArgb(255, 200, 100, 50).ToArgb(), back.GetPixel(0, 0).ToArgb());
                    }
                }
            }
        }

        [Fact]
        public void CompressedRleStreamReconstructsTheBlobMask()
        {
            // a 4x3 blob at (2,1): skip 1, set 2, skip 3, set 130 (cut at the end of the box)
            byte* stream = stackalloc byte[16];
            byte* w = stream;
            // Lengths alternate between skip and set, starting with skip.
            foreach (int length in new[] { 1, 2, 3, 130 })
                ExclusiveNativeBuffer.CompressRLELength(ref w, length);
            Assert.Equal(5, (int)(w - stream)); // 130 takes two bytes
            using (var mask = new ExclusiveNativeBuffer("mask", 8, 5, bpp: 1))
            {
                // The 12 box cells run row by row over x 2..5 and y 1..3. Skip 1 leaves (2,1)
                // clear, set 2 fills (3,1) and (4,1), and skip 3 passes (5,1), (2,2) and (3,2).
                // The last run fills the remaining six cells to the end of the box. Rows 0 and 4
                // stay clear.
                mask.ReconstructByteMaskCompressedDefectStream((System.IntPtr)stream, 2, 1, 4, 3, 2, 255);
                string rows = string.Join("|", Enumerable.Range(0, 5).Select(y =>
                    new string(Enumerable.Range(0, 8).Select(x => mask.Row(y)[x] == 255 ? '#' : '.').ToArray())));
                Assert.Equal("........|...##...|....##..|..####..|........", rows);
            }
        }
    }
}
