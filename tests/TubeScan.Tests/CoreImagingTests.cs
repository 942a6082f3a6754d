/*
 * Exercises four imaging pieces on their own: snapshot recording to disk, the master image a
 * reference repeat builds, edge-enhancement preset lookup, and a masked per-channel colour filter.
 * The ring-buffer helper fills each row with one constant 32-bit value, so any pixel read later
 * tells which source row it came from. The class joins the CoreServicesTests collection, whose
 * definition turns off parallel runs, because the snapshot test registers settings in the
 * process-wide registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brilato.Core;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using Native;
using TubeContracts.Structs;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The 006 root imaging classes: snapshot recording and the reference repeat.
    /// </summary>
    [Collection(nameof(CoreServicesTests))]
    public class CoreImagingTests
    {
        /// <summary>
        /// Fills rows 0 to rowValues.Length - 1, writing that row's value as an int into each of
        /// the four used columns through the raw row pointer; rowValues must not outnumber the
        /// buffer's rows.
        /// </summary>
        private static unsafe ExclusiveNativeBuffer RingWithRows(params int[] rowValues)
        {
            var ring = new ExclusiveNativeBuffer("ring", 4, 8, true) { ColumnsInUse = 4 };
            for (int y = 0; y < rowValues.Length; y++)
                for (int x = 0; x < 4; x++)
                    ((int*)ring.Row(y))[x] = rowValues[y];
            return ring;
        }

        [Fact]
        public void SnapshotRecordingWritesASnapshotOnlyOnceTheMinimumDistanceIsPassed()
        {
            // A fresh folder for each run, so the single file asserted below can only come from
            // this run.
            string dir = Path.Combine(Path.GetTempPath(), "CoreImagingTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            using (new SettingsIsolation())
            {
                // 10 mm at 0.5 mm a line: 20 lines between two snapshots.
                new SnapshotRecordingSettings { SnapshotDestination = dir, SnapshotImageFileFormat = "BMP", SnapshotMinimumDistance = 10 }.Register();
                new HardwareSettings { StripeCameraResolutionMM = 0.5 }.Register();
                new UserIOSettings().Register();
                var ring = RingWithRows(unchecked((int)0xFF102030), unchecked((int)0xFF405060));
                // The snapshot covers both rows of distinct colour.
                var snapshot = ring.CreateSnapShot(0, 2);
                try
                {
                    using (var recording = new nqSnapshotRecordingClass(new ExclusiveNativeBuffer("dst", 4, 8), "Job1"))
                    {
                        recording.AcceptSnapshot(10, snapshot, 1);
                        recording.AcceptSnapshot(25, snapshot, 3);
                        // The file appears off the calling thread, so poll up to 100 times 50 ms
                        // before offering the next snapshot.
                        for (int i = 0; i < 100 && Directory.GetFiles(dir).Length == 0; i++)
                            Thread.Sleep(50);
                        Thread.Sleep(100);
                        recording.AcceptSnapshot(30, snapshot, 4);
                        // Gives a wrongly accepted third snapshot time to reach disk, so that
                        // Single below would catch it.
                        Thread.Sleep(200);
                    }

                    // Single fails on zero files as well as on two.
                    var file = Path.GetFileName(Directory.GetFiles(dir).Single());
                    Assert.StartsWith("Snapshot_0000_Job1_00000m_000003_", file);
                    Assert.EndsWith(".bmp", file);
                }
                finally
                {
                    // Deleted in finally, so a failed assertion leaves no folder behind.
                    Directory.Delete(dir, true);
                }
            }
        }

        [Fact]
        public void TheReferenceMasterStacksTheRepeatAsOftenAsTheReferenceHoldsIt()
        {
            var ring = RingWithRows(11, 22);
            // The two-row snapshot must come back three times in the master.
            var info = new ReferenceRepeatInfo(7, new sRegistration(), 0.5, 1000, 3, ring.CreateSnapShot(0, 2), 4, 0);

            var master = (ExclusiveNativeBuffer)info.Master;
            // 6 rows = 2 snapshot rows times 3.
            Assert.Equal(6, master.RowsInUse);
            // Column 3 is the last used column, so reading it shows that whole rows were copied.
            Assert.Equal(new[] { 11, 22, 11, 22, 11, 22 }, Enumerable.Range(0, 6).Select(y => master.Int32[3, y]).ToArray());
        }

        [Fact]
        public void EdgeEnhancementPresetsAreFoundByNameAndListedForTheGui()
        {
            // The lowercase name still finds the preset, and the call returns the same static
            // instance.
            Assert.Same(nqEdgeEnhancement.Medium, new nqEdgeEnhancementConverter().ConvertFrom("medium"));
            Assert.Equal(new[] { "None", "Weak", "Medium", "Strong" }, nqEdgeEnhancement.GUINames());
        }

        [Fact]
        public void MaskedColourFilterReachesEveryRowOfA24BitBitmap()
        {
            // 3 pixels of 24 bits: 9 bytes a row, padded to a 12-byte stride
            using (var source = new System.Drawing.Bitmap(3, 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var mask = new System.Drawing.Bitmap(3, 2, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                    {
                        source.SetPixel(x, y, System.Drawing.Color.FromArgb(200, 100, 50));
                        mask.SetPixel(x, y, System.Drawing.Color.White);
                    }

                // The result is 6 = 3 × 2, one for each pixel under the white mask. The factors
                // 0.0, 1.0, 1.0 turn (200,100,50) into (0,100,50): red is cleared and the other
                // channels are kept. Checking the second row as well shows that rows advance by
                // the 12-byte stride, not by the 9 bytes of pixel data.
                Assert.Equal(6, nqFastBitmapFilter.MaskedRGBMultColorFilter(source, mask, 0, 0, 0.0, 1.0, 1.0));
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 3; x++)
                        Assert.Equal(System.Drawing.Color.FromArgb(0, 100, 50).ToArgb(), source.GetPixel(x, y).ToArgb());
            }
        }
    }
}
