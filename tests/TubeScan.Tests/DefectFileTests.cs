/*
 * Writes a roll's defect file through DefectFileService, then reads it back through the file
 * reader, the rollmap reader and the blob parser. Each test gets its own temporary directory,
 * which Dispose removes; xUnit creates a fresh instance for every test, so the directories of
 * different tests never meet. Blobs builds the packed blob records that an inspection entry
 * carries. The tests check entry counts, entry fields, blob offsets, bookmarks and lane intervals,
 * and they check that reopening a directory continues the existing files.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using TubeContracts.Inspection;
using TubeRecorder;
using TubeRecorder.DefectFile;
using TubeSystem.Objects.Bookmarks;
using Xunit;

namespace TubeScan.Tests
{
    public class DefectFileTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "DefectFileTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>Two blob records: a V3 header with 4 bytes of RLE data each.</summary>
        private static byte[] Blobs()
        {
            // Each record is a marshalled V3 header followed by 4 RLE bytes left at zero, so
            // record i starts at offset i * (size + 4).
            var size = Marshal.SizeOf<DefectHeaderV3>();
            var blobs = new byte[2 * (size + 4)];
            for (int i = 0; i < 2; i++)
            {
                // The corners are inclusive: record 1 spans x 10..19 and y 5..14, which reads back
                // as a 10 x 10 rectangle at (10, 5).
                var header = new DefectHeaderV3 { Version = 3, HeaderSize = (byte)size, RLESize = 4, RecordSize = size + 4, x1 = (ushort)(10 * i), y1 = 5, x2 = (ushort)(10 * i + 9), y2 = 14, DefectFlags = nqDefectBlobFlags.dbfHasDefectPixels };
                // The array is pinned only while StructureToPtr writes the header into it.
                var handle = GCHandle.Alloc(blobs, GCHandleType.Pinned);
                Marshal.StructureToPtr(header, handle.AddrOfPinnedObject() + i * (size + 4), false);
                handle.Free();
            }
            return blobs;
        }

        [Fact]
        public void DefectFileWrittenWithEntriesBlobsAndBookmarksReadsBackTheSame()
        {
            var service = new DefectFileService();
            service.Open(dir);
            service.AddReferenceEntry(1000, 0, 3, 2, new byte[] { 9, 8, 7 });
            var area = new DefectAreaHeader(new Rectangle(10, 20, 30, 40), 64, new DefectHeaderV2 { LaneMask = 4, ImageMask = 1 });
            // The entry carries one defect area and the two blob records, with a count of 2
            // matching them.
            service.AddInspectionEntry(5000, 3, 1, 2, -1, new[] { area }, InspectionDefectType.Hole, Blobs(), 2);
            service.AddInspectionDefect(2, InspectionDefectType.Hole);
            service.AddBookmark(CustomizableBookmarkFactory.Create(CustomizableBookmarkType.MissedRepeat, 3));
            service.AddBookmark(new BookmarkCustom(CustomizableBookmarkType.StripeEvent, 3));
            service.AddBookmark(new BookmarkCustom(CustomizableBookmarkType.StripeEvent, 4));
            service.AddLaneInspectionBookmark(1, false);
            service.Close();

            var header = nqDefectFile.ReadHeader(Path.Combine(dir, "rollmap.tdf"));
            // Two entries were written, one reference and one defect; the tuple compares all the
            // header counts in a single assertion.
            Assert.Equal((2UL, 1UL, 1UL, 4, 1), (header.TotalEntries, header.ReferenceEntries, header.DefectEntries, header.RepeatCount, header.NotInspectedCount));
            using (var file = new nqDefectFile(dir, "rollmap.tdf"))
            {
                Assert.True(file.ReadHeadersAndNext());
                Assert.True(file.CurrentEntry.IsReference);
                Assert.Equal(new byte[] { 9, 8, 7 }, file.CurrentEntry.ImageData);
                Assert.True(file.ReadHeadersAndNext());
                var entry = file.CurrentEntry;
                Assert.Equal((5000UL, 3UL, 2, -1, InspectionDefectType.Hole), (entry.CurrentEntryNumber, entry.CurrentRepeatNumber, entry.RegX, entry.RegY, entry.InspectionDefectType));
                Assert.Equal(new Rectangle(10, 20, 30, 40), entry.DefectAreas[0].Rect);
                Assert.Equal((4u, 64), (entry.DefectAreas[0].LaneMask, entry.DefectAreas[0].ID));
                var blob = new DefectFileEntryBlob(entry);
                // Index 1 selects the second of the two blob records.
                blob.SeekAndParseHeader(1);
                Assert.Equal(new Rectangle(10, 5, 10, 10), blob.Rect);
                // The visual data of record 1 begins after record 0 (size + 4 bytes) and after
                // record 1's own header (size bytes), that is at 2 * size + 4.
                Assert.Equal(Marshal.SizeOf<DefectHeaderV3>() * 2 + 4, blob.VisualDataOffset);
                // No third entry follows the reference entry and the inspection entry.
                Assert.False(file.ReadHeadersAndNext());
            }
            var map = DefectFileService.ReadDefectsData(dir);
            Assert.Equal(InspectionDefectType.Hole, Assert.Single(map.Defects[2]).DefectType);
            var bookmarks = map.CustomBookmarks.GetRepeatRange(3, 3);
            // Bookmarks on the same repeat come back in the order they were added.
            Assert.Equal(new[] { CustomizableBookmarkType.MissedRepeat, CustomizableBookmarkType.StripeEvent }, Array.ConvertAll(bookmarks, b => b.Type));
            Assert.Single(map.CustomBookmarks.GetRepeatRange(4, 9));
            // The lane bookmark added with false leaves lane 1 with one interval that has no end,
            // which reads back as double.MaxValue.
            Assert.Equal(double.MaxValue, Assert.Single(map.LaneOffOn[1]).Stop);
        }

        [Fact]
        public void ReopenedRollContinuesItsDefectFileAndRollMap()
        {
            var service = new DefectFileService();
            service.Open(dir);
            service.AddInspectionEntry(100, 1, 0, 0, 0, null, InspectionDefectType.Hole, null, 0);
            service.AddBookmark(CustomizableBookmarkFactory.Create(CustomizableBookmarkType.MissedRepeat, 1));
            service.Close();

            // Opening the same directory again appends to it: the header counts the defect entries
            // of both sessions, and the first session's bookmark is still there.
            service.Open(dir);
            service.AddInspectionEntry(200, 2, 0, 0, 0, null, InspectionDefectType.Hole, null, 0);
            service.Close();

            Assert.Equal(2UL, nqDefectFile.ReadHeader(Path.Combine(dir, "rollmap.tdf")).DefectEntries);
            Assert.Single(DefectFileService.ReadDefectsData(dir).CustomBookmarks.GetRepeatRange(1, 1));
        }

        [Fact]
        public void BlobRecordOutsideTheDataIsRefused()
        {
            var entry = new DefectFileEntryData { BlobsData = Blobs() };

            // Index 2 lies past the two records in the data, so parsing it must throw.
            Assert.Throws<InvalidDataException>(() => new DefectFileEntryBlob(entry).SeekAndParseHeader(2));
        }
    }
}
