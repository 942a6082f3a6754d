/*
 * Records pinned line stripes for two cameras with the camera stream writer and checks the raw
 * file written for each camera. The test builds stripes whose bytes mark camera and line, makes
 * three Record calls with an options change between them, stops the writer, and compares each
 * CameraStream file byte for byte. Start must succeed before recording, and Stop must succeed
 * before the files are read.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TubeSystem.CameraLiveStream;
using Xunit;

namespace TubeScan.Tests
{
    public class CameraStreamWriterTests
    {
        [Fact]
        public void EachCameraIsRecordedIntoItsOwnFileWithoutTheSkippedLinesAndOnlyTheChosenFrames()
        {
            // Four pixels of four bytes give 16 bytes a line, so each stripe holds 48 bytes and i
            // / bytesPerLine is the line index of byte i.
            const int width = 4, lines = 3, bytesPerLine = width * 4;
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            // camera c, line l: every byte is 10 * c + l
            var stripes = Enumerable.Range(0, 2).Select(c => Enumerable.Range(0, lines * bytesPerLine).Select(i => (byte)(10 * c + i / bytesPerLine)).ToArray()).ToArray();
            // The stripes are pinned so the addresses handed to Record stay fixed while the writer
            // reads them.
            var handles = stripes.Select(s => GCHandle.Alloc(s, GCHandleType.Pinned)).ToArray();
            try
            {
                var pointers = handles.Select(h => h.AddrOfPinnedObject()).ToArray();
                var writer = new nqCameraStreamWriter();
                Assert.True(writer.Start(width, 2, directory, nqLineNumberDraw.CreateDefault(false), nqSyncLedStateDraw.CreateDefault(false)));

                writer.Record(pointers, 2, 1, 100, 0, false);
                writer.options = nqCameraWriterEaVOptions.cwoEaVRecordWithAnyLedCode;
                writer.Record(pointers, 2, 0, 101, 0, false);
                writer.Record(pointers, 1, 0, 102, 5, false);
                Assert.True(writer.Stop());

                // The three calls offer 2, 2 and 1 lines, yet each file must hold exactly three
                // lines, in the order 1, 2, 0.
                for (int camera = 0; camera < 2; camera++)
                {
                    var expected = new[] { 1, 2, 0 }.SelectMany(line => Enumerable.Repeat((byte)(10 * camera + line), bytesPerLine));
                    Assert.Equal(expected, File.ReadAllBytes(Path.Combine(directory, $"CameraStream{camera}.raw")));
                }
            }
            finally
            {
                foreach (var handle in handles)
                    handle.Free();
                Directory.Delete(directory, true);
            }
        }
    }
}
