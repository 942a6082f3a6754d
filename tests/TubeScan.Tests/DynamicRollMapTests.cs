/*
 * Writes a defect file holding one reference entry and one inspection entry with a single
 * hand-built blob. It then reads the file back with the steps of the roll map's image thread and
 * compares the reference image, defect image and mask pixel by pixel. Blob builds the raw defect
 * record from three parts: a marshalled V3 header, one two-byte compressed run, and the blob's BGR
 * bytes. Each test instance works in its own temporary folder, which Dispose deletes with its
 * contents.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Brilato.Core;
using Native;
using TubeContracts.Inspection;
using TubeRecorder;
using TubeRecorder.DefectFile;
using Xunit;

namespace TubeScan.Tests
{
    public unsafe class DynamicRollMapTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "DynamicRollMapTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// One blob over (1,1)-(3,2): a V3 header, one compressed RLE block (skip 1, set 4) and the
        /// BGR colours of the 4 set pixels, which lie at (2,1), (3,1), (1,2) and (2,2).
        /// </summary>
        private static byte[] Blob(byte[] bgr)
        {
            // The marshalled header size is stored in the header and also marks where the run
            // bytes start; with 4 pixels of 3 bytes the record is size + 2 + 12 bytes long.
            var size = Marshal.SizeOf<DefectHeaderV3>();
            var header = new DefectHeaderV3 { Version = 3, HeaderSize = (byte)size, NumberOfRLEBlocks = 1, RLESize = 2, NumberOfDefectPixels = 4, RecordSize = size + 2 + bgr.Length, x1 = 1, y1 = 1, x2 = 3, y2 = 2 };
            var blob = new byte[header.RecordSize];
            // Pinning gives StructureToPtr a fixed address at the start of the array, so the
            // header bytes land at blob[0]; the handle is freed right after the copy.
            var handle = GCHandle.Alloc(blob, GCHandleType.Pinned);
            Marshal.StructureToPtr(header, handle.AddrOfPinnedObject(), false);
            handle.Free();
            // Read row by row over the 3-wide box, skipping 1 and setting 4 covers box positions 1
            // to 4, so (1,1) stays unset.
            blob[size] = 1;
            blob[size + 1] = 4;
            bgr.CopyTo(blob, size + 2);
            return blob;
        }

        [Fact]
        public void SelectedDefectReadsBackItsReferenceDefectImageAndMaskFromTheDefectFile()
        {
            const int columns = 6, rows = 4;
            // 6 x 4 pixels of 4 bytes each; i * 7 % 251 makes neighbouring bytes differ, so a byte
            // read back at the wrong place fails the comparison.
            var reference = new byte[columns * rows * 4];
            for (int i = 0; i < reference.Length; i++)
                reference[i] = (byte)(i * 7 % 251);
            var bgr = new byte[] { 10, 20, 30, 11, 21, 31, 12, 22, 32, 13, 23, 33 };
            // The area rectangle is the blob's box, from (1,1), 3 wide and 2 high.
            var area = new DefectAreaHeader(new System.Drawing.Rectangle(1, 1, 3, 2), 0, new DefectHeaderV2 { LaneMask = 1 });

            var service = new DefectFileService();
            service.Open(dir);
            service.AddReferenceEntry(1000, 0, columns, rows, reference);
            // The inspection entry is written at repeat 3, the value the reading steps below ask
            // for.
            service.AddInspectionEntry(5000, 3, 0, 0, 0, new[] { area }, InspectionDefectType.Hole, Blob(bgr), 1);
            service.Close();

            // the defect image is the reference with the blob's colours (opaque) over it
            var expected = (byte[])reference.Clone();
            var pixels = new[] { (2, 1), (3, 1), (1, 2), (2, 2) };
            for (int i = 0; i < pixels.Length; i++)
            {
                // Pixel (x, y) starts at byte (y * 6 + x) * 4; for (2,1) that is byte 32. Only B,
                // G and R come from bgr, and alpha is forced to 255.
                var offset = (pixels[i].Item2 * columns + pixels[i].Item1) * 4;
                Array.Copy(bgr, 3 * i, expected, offset, 3);
                expected[offset + 3] = 255;
            }

            // The buffers are allocated at 8 x 6, larger than the stored 6 x 4 image, so the
            // ColumnsInUse and RowsInUse check below shows that reading sets the frame in use, not
            // the allocation.
            using (var file = new nqDefectFile(dir, DefectFileService.DefectFileName))
            using (var referenceImage = new ExclusiveNativeBuffer("reference", 8, 6))
            using (var defectImage = new ExclusiveNativeBuffer("defect", 8, 6))
            using (var mask = new ExclusiveNativeBuffer("mask", 8, 6, 1))
            {
                // the steps of the roll map's image thread for a defect selected at repeat 3
                Assert.True(file.ReadReferenceEntry(3));
                file.CurrentEntry.AsReferenceImageToBuffer(referenceImage);
                // The reference is also copied into defectImage, so ReadDefectEntry paints the
                // blob colours over the reference and not over an empty buffer.
                file.CurrentEntry.AsReferenceImageToBuffer(defectImage);
                Assert.True(file.ReadDefectEntry(3, defectImage, out var areas));
                file.CurrentEntry.AsDefectMaskToByteBuffer(mask);

                Assert.Equal(area.Rect, Assert.Single(areas).Rect);
                Assert.Equal(new System.Drawing.Rectangle(1, 1, 3, 2), file.CurrentEntry.AllBlobsBounds);
                // the defect entry is shown in the frame of its reference
                foreach (var image in new[] { referenceImage, defectImage, mask })
                    Assert.Equal((columns, rows), (image.ColumnsInUse, image.RowsInUse));
                for (int y = 0; y < rows; y++)
                {
                    for (int x = 0; x < columns; x++)
                    {
                        for (int b = 0; b < 4; b++)
                        {
                            Assert.Equal(reference[(y * columns + x) * 4 + b], referenceImage.Row(y)[x * 4 + b]);
                            Assert.Equal(expected[(y * columns + x) * 4 + b], defectImage.Row(y)[x * 4 + b]);
                        }
                        // The mask is one byte per pixel: 255 at the four blob pixels and 0
                        // everywhere else.
                        Assert.Equal(Array.IndexOf(pixels, (x, y)) >= 0 ? 255 : 0, mask.Row(y)[x]);
                    }
                }
            }
        }
    }
}
