/*
 * Tests image-processing tasks, measurements and inspections on small synthetic images built in
 * memory: bars, marks, random blocks, gray rings and binary masks. Most tests fill raw buffers
 * through unsafe pointers, either as BGRA words with alpha 0xFF or as one byte per pixel where 0
 * is foreground and 255 background. They then run one task and check a value worked out from how
 * the image was built. Most tests that change global state, such as settings, services or the
 * tsMemory, tsProductionData and inspection-control singletons, save it first and restore it in
 * finally. The PrintBars, PrintMark and PrintBlocks helpers build the buffers that several tests
 * share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Brilato.Core.GrayValueProfile;
using Brilato.Core.TextInspection;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using Xunit;
using Image = Brilato.Core.ImageProcessing.Image;

namespace TubeScan.Tests
{
    /// <summary>
    /// Marked unsafe so pixels can be written through uint* and byte* pointers, and pinned arrays
    /// can be handed to the tasks as IntPtr.
    /// </summary>
    public unsafe class InspectionAlgorithmTests
    {
        /// <summary>
        /// A settable edge-detection configuration, so profiles can be processed without a settings
        /// service; every profiling test here uses these defaults.
        /// </summary>
        private class EdgeSettings : IEdgeDetectionSettings
        {
            public GrayValueProfileFilterType FilterType { get; set; } = GrayValueProfileFilterType.NoFilter;
            public GrayValueProfileChannelIndex ColorChannel { get; set; } = GrayValueProfileChannelIndex.Gray;
            public int MinimumGradientPerEdgePixel { get; set; } = 5;
            public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; set; } = GrayValueProfilePreciseEdgeDetectionMethod.LocalMaximumOfGradient;
        }

        /// <summary>A white BGRA buffer with dark bars; a bar edge inside a pixel gives that pixel the covered share of dark.</summary>
        private static ExclusiveNativeBuffer PrintBars(int width, int height, params (double left, double right)[] bars)
        {
            var buffer = new ExclusiveNativeBuffer("bars", width, height);
            for (int x = 0; x < width; x++)
            {
                // cover is the summed overlap of the pixel column [x, x+1) with each bar; for the
                // bar (120.5, 140) at x = 120 it is min(121, 140) - max(120, 120.5) = 0.5.
                double cover = 0;
                foreach (var (left, right) in bars)
                    cover += Math.Max(0, Math.Min(x + 1, right) - Math.Max(x, left));
                // Capping cover at 1 keeps overlapping bars at 20, the darkest value; a
                // half-covered pixel gets 255 - 117.5, truncated to 137 by the byte cast.
                byte v = (byte)(255 - 235 * Math.Min(1, cover));
                // Every row gets the same value in B, G and R (v * 0x010101) with alpha 0xFF, so
                // averaging the rows leaves the column profile unchanged.
                for (int y = 0; y < height; y++)
                    ((uint*)buffer.Row(y))[x] = 0xFF000000u | (uint)(v * 0x010101);
            }
            buffer.ColumnsInUse = width;
            buffer.RowsInUse = height;
            return buffer;
        }

        [Fact]
        public void EdgeDistanceBetweenTwoPrintedBarsIsMeasuredWithinAPixel()
        {
            // left edges of the bars at 40 and 120.5: 80.5 px apart
            using (var buffer = PrintBars(200, 20, (40, 60), (120.5, 140)))
            using (var first = new GrayValueProfile1DHorizontal(new Rectangle(20, 0, 40, 20)))
            using (var second = new GrayValueProfile1DHorizontal(new Rectangle(100, 0, 40, 20)))
            {
                // The first rectangle spans x 20 to 59 and holds the left edge of the first bar at
                // 40; the second spans 100 to 139 and holds the edge at 120.5.
                first.Process(buffer, new EdgeSettings(), GrayValueProfileEvaluationMode.Average, 50, 0, false);
                second.Process(buffer, new EdgeSettings(), GrayValueProfileEvaluationMode.Average, 50, 1, true);
                // Going left to right the first bar's edge drops from white 255 to dark 20, so its
                // best edge falls.
                Assert.True(first.BestEdge.IsFalling);
                // Edge positions are relative to each rectangle, so the left edges 100 and 20 are
                // added back: (100 + 20.5) - (20 + 20) = 80.5.
                double distance = (100 + second.BestEdge.Position) - (20 + first.BestEdge.Position);
                // A pixel either side of the true 80.5 is accepted.
                Assert.InRange(distance, 79.5, 81.5);
            }
        }

        [Fact]
        public void ProfileOfA24BitBitmapHoldsThePixelColours()
        {
            using (var bitmap = new Bitmap(40, 10, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var profile = new GrayValueProfile1DHorizontal(new Rectangle(0, 0, 40, 10)))
            {
                // Every pixel gets red 200, green 100 and blue 50, so each column of the profile
                // should hold exactly those values.
                using (var g = Graphics.FromImage(bitmap))
                    g.Clear(Color.FromArgb(200, 100, 50));
                profile.Process(bitmap, new EdgeSettings(), GrayValueProfileEvaluationMode.Average, 50);
                // The channel pointers are read as int arrays, one value per column of the
                // 40-pixel rectangle.
                var red = (int*)profile.GetChannelPointer(GrayValueProfileChannelIndex.Red);
                var blue = (int*)profile.GetChannelPointer(GrayValueProfileChannelIndex.Blue);
                for (int x = 0; x < 40; x++)
                {
                    // Checking red and blue separately shows they are not swapped, although a
                    // 24-bit bitmap stores its bytes in blue, green, red order.
                    Assert.Equal(200, red[x]);
                    Assert.Equal(50, blue[x]);
                }
            }
        }

        [Fact]
        public void BinaryClosingFillsASmallHoleInTheForeground()
        {
            // 0 is foreground, 255 background; the task copies through the C runtime (dllmap on Mono)
            const int size = 20;
            // A new byte array is all zero, that is all foreground.
            byte[] source = new byte[size * size], target = new byte[size * size];
            // One background pixel at (10, 10) forms a one-pixel hole in the foreground.
            source[10 * size + 10] = 255;
            fixed (byte* s = source, t = target)
                new Brilato.Core.ImageProcessing.BinaryClosing(3).Execute((IntPtr)s, (IntPtr)t, size, size, size);
            // Only the hole is checked: closing must have turned it into foreground 0.
            Assert.Equal(0, target[10 * size + 10]);
        }

        [Fact]
        public void BooleanOrWritesTheResultIntoTheTargetAndLeavesTheSourceAlone()
        {
            // 4 pixels of 32 bits a row: 16 bytes of stride
            uint[] source = Enumerable.Repeat(0x0F0F0F0Fu, 8).ToArray(), target = Enumerable.Repeat(0xF0F0F000u, 8).ToArray();
            // Eight words are two rows of four 4-byte pixels, so the stride is 16 bytes.
            fixed (uint* s = source, t = target)
                new Brilato.Core.ImageProcessing.BooleanOr().Execute((IntPtr)s, (IntPtr)t, 16, 4, 2);
            // 0x0F0F0F0F OR 0xF0F0F000 gives 0xFFFFFF0F; the low byte stays 0x0F because the
            // target's low byte is 0, which shows the target holds the OR of both and not a copy
            // of either.
            Assert.All(target, v => Assert.Equal(0xFFFFFF0Fu, v));
            Assert.All(source, v => Assert.Equal(0x0F0F0F0Fu, v));
        }

        [Fact]
        public void FillOuterFillsEachBorderBackgroundButNoForegroundNorHole()
        {
            // 0 is foreground, 255 background: a wall in column 3 parts two border regions; right of
            // it a ring with a hole at (6, 2)
            string[] rows = { "...#.....", "...#.###.", "...#.#.#.", "...#.###.", "...#.....", "...#.....", "...#....." };
            const int w = 9, h = 7;
            // '#' becomes foreground 0 and '.' background 255; the rows are joined in order, so
            // pixel (x, y) sits at index y * 9 + x.
            byte[] source = string.Concat(rows).Select(c => c == '#' ? (byte)0 : (byte)255).ToArray();
            // The temporary buffer, the same size as the image, is handed to the task's
            // constructor rather than to Execute.
            byte[] target = new byte[w * h], temporary = new byte[w * h];
            fixed (byte* s = source, t = target, tmp = temporary)
                new Brilato.Core.ImageProcessing.BinaryFillOuter((IntPtr)tmp).Execute((IntPtr)s, (IntPtr)t, w, w, h);
            // filled is 0: every background pixel but the hole
            for (int i = 0; i < w * h; i++)
                Assert.Equal(source[i] == 0 || i == 2 * w + 6 ? 255 : 0, target[i]);
        }

        [Fact]
        public void StentifordThinningGoesOnUntilAPassRemovesNothing()
        {
            // a 7x7 foreground square (0) on background (255); a square makes two scans of a pass count alike
            const int size = 11;
            // again receives a second, separate run of the same task.
            byte[] source = new byte[size * size], target = new byte[size * size], again = new byte[size * size];
            for (int i = 0; i < source.Length; i++)
                source[i] = (byte)(i / size >= 2 && i / size < 9 && i % size >= 2 && i % size < 9 ? 0 : 255);
            fixed (byte* s = source, t = target, a = again)
            {
                new Brilato.Core.ImageProcessing.BinaryThinningStentiford().Execute((IntPtr)s, (IntPtr)t, size, size, size);
                // thinning the result once more removes nothing
                new Brilato.Core.ImageProcessing.BinaryThinningStentiford().Execute((IntPtr)s, (IntPtr)a, size, size, size);
            }
            // The two runs must give exactly the same target.
            Assert.Equal(target, again);
            // Some foreground must be left, so thinning did not erase the square.
            Assert.Contains((byte)0, target);
        }

        [Fact]
        public void ColourMatchingFindsTheMarkAndNotAClippedWindowAtTheBorder()
        {
            // 20x10 pixels: gray 100 with a 4x4 mark of 200 at (6, 3); the live image is 2 brighter on
            // the background and 1 on the mark
            const int w = 20, h = 10;
            uint[] pattern = new uint[w * h], live = new uint[w * h];
            for (int i = 0; i < w * h; i++)
            {
                // The mark covers columns 6 to 9 and rows 3 to 6.
                bool mark = i % w >= 6 && i % w < 10 && i / w >= 3 && i / w < 7;
                // The gray is written to B, G and R with alpha 0xFF; the live image gets 201 on
                // the mark and 102 elsewhere.
                pattern[i] = 0xFF000000u | (mark ? 200u : 100u) * 0x010101u;
                live[i] = 0xFF000000u | (mark ? 201u : 102u) * 0x010101u;
            }
            // search 3 columns and 2 rows each way: windows at the right and bottom are clipped
            var matching = new Brilato.Core.ImageProcessing.MatchingSADColor(3, 2, new Rectangle(4, 2, 8, 6), new Size(w, h));
            fixed (uint* p = pattern, l = live)
                ((Brilato.Core.ImageProcessing.ImageTask)matching).Execute((IntPtr)p, (IntPtr)l, w * 4, w, h);
            // Brightening alone does not move anything, so the best match stays at offset zero in
            // both directions.
            Assert.Equal(0, matching.Result.OffsetX);
            Assert.Equal(0, matching.Result.OffsetY);
            // 16 mark pixels differ by 3, 32 background pixels by 6, of 48 * 765 at worst
            Assert.Equal(1.0 - 240.0 / (48 * 765), matching.Result.Quality, 9);
        }

        [Fact]
        public void RingBufferImageReadsFromItsTopLineAndLeavesTheRingAlone()
        {
            // 4 rows of 2 pixels; the image starts at row 1 and wraps to row 0
            int[] ring = { 10, 10, 11, 11, 12, 12, 13, 13 };
            fixed (int* r = ring)
            using (var image = new Image((IntPtr)r, 2, 4, 1, 3))
            {
                // The locked data must list the rows starting at the image's top line, row 1, then
                // 2 and 3, and then the wrapped row 0.
                var data = image.Lock();
                int[] pixels = new int[8];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, 8);
                image.Unlock(data);
                Assert.Equal(new[] { 11, 11, 12, 12, 13, 13, 10, 10 }, pixels);
            }
            // This is checked after the image is disposed: the ring must still hold its rows in
            // their first order.
            Assert.Equal(new[] { 10, 10, 11, 11, 12, 12, 13, 13 }, ring);
        }

        [Fact]
        public void SignedColorImageShiftsItsChannelsAndStaysOpaque()
        {
            using (var image = new Image(1, 1, false, "color", false, false))
            {
                image.Bitmap.SetPixel(0, 0, Color.FromArgb(255, 200, 0, 128));
                image.ToSigned();
                // Each of R, G and B moves by 128 modulo 256 (200 to 72, 0 to 128, 128 to 0),
                // which equals flipping the top bit, while alpha stays 255.
                Assert.Equal(Color.FromArgb(255, 72, 128, 0).ToArgb(), image.Bitmap.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void ColorImageRotatedByAQuarterTurnKeepsItsPixelsWhole()
        {
            using (var image = new Image(2, 1, false, "color", false, false))
            {
                image.Bitmap.SetPixel(0, 0, Color.FromArgb(255, 10, 20, 30));
                image.Bitmap.SetPixel(1, 0, Color.FromArgb(255, 40, 50, 60));
                using (var rotated = image.Rotate2(RotateFlipType.Rotate90FlipNone, out _))
                {
                    // The quarter turn makes the 2x1 image 1x2: the left pixel ends on top and the
                    // right one below it, each with all four channels unchanged.
                    Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), rotated.Bitmap.GetPixel(0, 0).ToArgb());
                    Assert.Equal(Color.FromArgb(255, 40, 50, 60).ToArgb(), rotated.Bitmap.GetPixel(0, 1).ToArgb());
                }
            }
        }

        [Fact]
        public void OpaqueGrayImageWithoutFillIsNotStriped()
        {
            // as the difference image is made: 8bpp, no fill, opaque
            using (var image = new Image(8, 2, true, "Difference", false, false))
            {
                var data = image.Lock();
                // The whole stride of both rows is read, padding included.
                byte[] pixels = new byte[data.Stride * 2];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                image.Unlock(data);
                // No byte of the new image may be 255.
                Assert.DoesNotContain((byte)255, pixels);
            }
        }

        [Fact]
        public void KernelImageOfAColorImageStaysOpaque()
        {
            using (var image = new Image(6, 6, false, "color", true, false))
            using (var result = image.ProcessImageKernel(kernel => kernel[4], 3, "copy"))
            {
                // A corner pixel and an inner pixel are both checked, and they must be opaque
                // white, alpha included.
                Assert.Equal(Color.White.ToArgb(), result.Bitmap.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), result.Bitmap.GetPixel(3, 3).ToArgb());
            }
        }

        [Fact]
        public void SavingOverALargerFileLeavesOnlyTheNewImage()
        {
            string path = System.IO.Path.GetTempFileName();
            try
            {
                // The old file of 100000 zero bytes is far larger than the PNG of a 4x4 image.
                System.IO.File.WriteAllBytes(path, new byte[100000]);
                using (var image = new Image(4, 4, false, "small", true, false))
                using (var expected = new System.IO.MemoryStream())
                {
                    // The expected bytes come from saving the same bitmap straight into memory.
                    image.Bitmap.Save(expected, System.Drawing.Imaging.ImageFormat.Png);
                    image.SaveViaMemoryStream(path, System.Drawing.Imaging.ImageFormat.Png);
                    // Exact equality means no tail of the old, longer file may remain after the
                    // save.
                    Assert.Equal(expected.ToArray(), System.IO.File.ReadAllBytes(path));
                }
            }
            finally
            {
                // The temporary file is deleted even when an assert fails.
                System.IO.File.Delete(path);
            }
        }

        [Fact]
        public void AveragingAreaIsTheGridElementWithTheStrongestChangeDownTheWeb()
        {
            // a uniform print with one bright 20x20 element at grid position (6, 3)
            using (var image = new ExclusiveNativeBuffer("camera", 200, 100) { ColumnsInUse = 200, RowsInUse = 100 })
            {
                for (int y = 0; y < 100; y++)
                    for (int x = 0; x < 200; x++)
                        ((uint*)image.Row(y))[x] = x >= 120 && x < 140 && y >= 60 && y < 80 ? 0xFFFAFAFAu : 0xFF646464u;
                var averaging = new Brilato.Core.ImageProcessing.AreaDetectAveraging();
                // The last argument is false here for the 4-byte buffer and true in the next test
                // for one byte per pixel.
                averaging.Initialize(0, 0, 0, 0, new Size(20, 20), 200, 100, false);
                averaging.Run(image.MemoryPtr, IntPtr.Zero, image.Stride, image.Width, image.Height);
                // The expected area spans rows 40 to 79: the element above the bright one (rows 40
                // to 59, gray 100) and the bright one, where the gray jumps from 100 to 250 going
                // down.
                Assert.Equal(new Rectangle(120, 40, 20, 40), averaging.Result.BestMatchingArea);
            }
        }

        [Fact]
        public void StoredGrayImageIsFullySimilarToItselfForAnyNumberOfLines()
        {
            // a uniform gray print with one bright 20x20 element at grid position (6, 3); 10 x 5 grid elements
            const int w = 200, h = 100;
            byte[] image = new byte[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    image[y * w + x] = (byte)(x >= 120 && x < 140 && y >= 60 && y < 80 ? 250 : 100);
            var averaging = new Brilato.Core.ImageProcessing.AreaDetectAveraging();
            averaging.Initialize(0, 0, 0, 0, new Size(20, 20), w, h, true);
            fixed (byte* p = image)
            {
                // The image has one byte per pixel, so the stride equals the width of 200.
                averaging.Run((IntPtr)p, IntPtr.Zero, w, w, h);
                // a centred band of 3 rows, and more lines than the grid holds
                Assert.Equal(1.0, averaging.CheckSimilarity((IntPtr)p, w, w, 60), 6);
                // 200 lines are more than the 100-line image holds, and the result must still be
                // 1.
                Assert.Equal(1.0, averaging.CheckSimilarity((IntPtr)p, w, w, 200), 6);
            }
        }

        [Fact]
        public void FirstNonContinuousColumnIsTheFirstColumnWithoutALine()
        {
            // 0 is a line pixel, 255 background: columns 0 and 5 are background, the others lines
            const int size = 10;
            byte[] source = new byte[size * size], target = new byte[size * size];
            for (int y = 0; y < size; y++)
            {
                // Columns 0 and 5 are set to background 255 in every row; all other pixels stay
                // line pixels 0.
                source[y * size] = 255;
                source[y * size + 5] = 255;
            }
            var detector = new Brilato.Core.ImageProcessing.BinaryContinuousLineDetector
            {
                Mode = Brilato.Core.ImageProcessing.BinaryContinuousLineDetector.PassageDetectionModes.Vertical
            };
            fixed (byte* s = source, t = target)
                detector.Run((IntPtr)s, (IntPtr)t, size, size, size);
            // The first and last background columns, 0 and 5, are reported in vertical mode.
            Assert.Equal(0, detector.FirstNonContinousVertical);
            Assert.Equal(5, detector.LastNonContinousVertical);
        }

        [Fact]
        public void StabilisationWindowIsTheMostTexturedPartOfTheImage()
        {
            // a flat print with a textured band from column 450 to 705: grey, and a yellow pattern
            // on a grey print where only the blue channel varies
            const int w = 800, h = 400;
            // The first colour writes v into all three channels; the second keeps R and G at 0x78
            // and puts v only in the low byte, which is blue in a BGRA word.
            foreach (Func<uint, uint> colour in new Func<uint, uint>[] { v => v * 0x010101u, v => 0x787800u | v })
                using (var image = new ExclusiveNativeBuffer("camera", w, h) { ColumnsInUse = w, RowsInUse = h })
                {
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            // Columns 450 to 705, 256 of them, get a value from 0 to 255 that
                            // varies from pixel to pixel; all other columns are flat 128.
                            uint v = x >= 450 && x < 706 ? (uint)(((x * 73856093) ^ (y * 19349663)) >> 4 & 0xFF) : 128u;
                            ((uint*)image.Row(y))[x] = 0xFF000000u | colour(v);
                        }
                    var t = nqEdgeDetect.nqEdgeMathTemplate.Instance;
                    t.SetParams(w, h, 256, 10, 10, 10, 10, 0.25, 0.75);
                    nqEdgeDetect.EdgeMath.MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(image, t.MorphBuffers, t.ChannelBuffers, t.TempBuffer, 256,
                        10, 10, 10, 10, out double duration, t.Ysums, t.Xsums, nqEdgeDetect.nqEdgeMathTemplate.Lookup, t.Weight_x, t.Weight_y,
                        out int x0, out int y0);
                    // For both colour variants the window must start within 10 pixels of column
                    // 450, the left edge of the textured band.
                    Assert.InRange(x0, 440, 460);
                }
        }

        [Fact]
        public void WebBoundaryIsFoundOnASyntheticWeb()
        {
            // dark machine left and right, the bright web from column 50 to 149
            using (var bitmap = new Bitmap(200, 60))
            {
                for (int y = 0; y < 60; y++)
                    for (int x = 0; x < 200; x++)
                        bitmap.SetPixel(x, y, x >= 50 && x < 150 ? Color.FromArgb(200, 200, 200) : Color.FromArgb(30, 30, 30));
                using (var image = new Image(bitmap))
                {
                    OCV.FindWebBoundary(null, image, new Rectangle(0, 0, 200, 60), out int left, out int right);
                    // The found edges may be one pixel off the true limits 50 and 149.
                    Assert.InRange(left, 49, 51);
                    Assert.InRange(right, 148, 150);
                }
            }
        }

        /// <summary>A textured BGRA print with a dark 10x10 mark whose top-left corner is at (mx, my).</summary>
        private static ExclusiveNativeBuffer PrintMark(int mx, int my)
        {
            var buffer = new ExclusiveNativeBuffer("mark", 120, 80) { ColumnsInUse = 120, RowsInUse = 80 };
            for (int y = 0; y < 80; y++)
                for (int x = 0; x < 120; x++)
                {
                    // The mark is dark 20; around it the print varies from 200 to 239 with (x * 7
                    // + y * 13) % 40, so the background has texture.
                    uint v = x >= mx && x < mx + 10 && y >= my && y < my + 10 ? 20u : 200u + (uint)((x * 7 + y * 13) % 40);
                    ((uint*)buffer.Row(y))[x] = 0xFF000000u | v * 0x010101u;
                }
            return buffer;
        }

        [Fact]
        public void IconBasedOffsetOfAShiftedMarkIsFound()
        {
            // HardwareSettings is added only when none is registered, so an existing one is kept.
            if (JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.Hardware] == null)
                JalbeNix.ServiceRegistry.ServiceExtensions.Settings.Add(new Brilato.Core.SystemSettings.HardwareSettings());
            using (var reference = PrintMark(40, 30))
            using (var live = PrintMark(43, 32))
            {
                var result = new Brilato.Core.DistanceMonitoring.IconBasedMeasurementResult();
                // The rectangle (35, 25, 20, 20) covers the reference mark at columns 40 to 49 and
                // rows 30 to 39.
                double offset = Brilato.Core.DistanceMonitoring.IconBasedMeasurement.Instance.ProcessLiveRegistration(reference, live, null, null,
                    new Rectangle(35, 25, 20, 20), new Size(8, 8), new Size(2, 2), 1, 1, false, 0.5, ref result);
                // 3 matches the horizontal shift 43 - 40.
                Assert.Equal(3, offset);
                Assert.True(result.RegistrationOffsetOK && result.RegistrationQualityOK);
            }
        }
        [Fact]
        public void MeasuredDifferenceIsJudgedAgainstTheTolerancesAfterTakingOutTheExpectedOffset()
        {
            // The third argument is false in the inch test below.
            var result = new Brilato.Core.DistanceMonitoring.MeasurementResult(-1, 1, true);
            Assert.True(result.Failed); // not yet measured
            // Taking the expected 0.5 out of 1.3 leaves 0.8, inside -1 to 1.
            result.SetDifferenceInMillimeter(1.3, 0.5);
            Assert.True(result.Succeeded);
            // Without the second argument 1.3 itself is judged and lies above 1.
            result.SetDifferenceInMillimeter(1.3);
            Assert.Equal(MeasurementFailure.ToleranceExceeded, result.MeasurementError);
        }
        [Fact]
        public void ProtocolRowOfAnInchResultHoldsTheDifferenceInInch()
        {
            var result = new Brilato.Core.DistanceMonitoring.MeasurementResult(-10, 10, false);
            // 2.54 mm is 0.1 inch.
            result.SetDifferenceInMillimeter(2.54);
            result.CreateCsvString(3);
            // The last field reads +0.100: an explicit sign and three decimals.
            Assert.EndsWith(";+0.100", result.CsvString);
        }
        /// <summary>A BGRA print of random gray blocks of 6x6 pixels, moved by (dx, dy).</summary>
        private static ExclusiveNativeBuffer PrintBlocks(int width, int height, int dx, int dy)
        {
            // The fixed seed gives reference and live prints the same blocks, so only the shift
            // differs.
            var random = new Random(7);
            // Two spare blocks in each direction cover a width or height that is not a multiple of
            // 6.
            var blocks = new byte[width / 6 + 2, height / 6 + 2];
            for (int by = 0; by < blocks.GetLength(1); by++)
                for (int bx = 0; bx < blocks.GetLength(0); bx++)
                    blocks[bx, by] = (byte)random.Next(256);
            var buffer = new ExclusiveNativeBuffer("blocks", width, height) { ColumnsInUse = width, RowsInUse = height };
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Pixel (x, y) takes the block of (x - dx, y - dy), so the print moves right
                    // by dx and down by dy; near the top and left edges the coordinate is clamped
                    // to 0 and the first block repeats.
                    int sx = Math.Max(0, x - dx), sy = Math.Max(0, y - dy);
                    ((uint*)buffer.Row(y))[x] = 0xFF000000u | blocks[sx / 6, sy / 6] * 0x010101u;
                }
            return buffer;
        }

        [Fact]
        public void TextGridRegistrationRecoversAKnownShift()
        {
            var settings = new Mock<ITextInspectionSettings>();
            // SetupAllProperties makes the mock return the values set on it below.
            settings.SetupAllProperties();
            settings.Object.IsEnabled = true;
            settings.Object.GridSize = new TubeContracts.DataClasses.Size(40, 40);
            settings.Object.RegistrationBoxSize = new TubeContracts.DataClasses.Size(16, 16);
            settings.Object.RegistrationSearchRadius = new TubeContracts.DataClasses.Size(5, 5);
            settings.Object.CornersMaxNumber = 200;
            settings.Object.CornersQualityLevel = 0.01;
            settings.Object.CornersMinDistance = 5;
            settings.Object.CornersAverageBlockSize = 3;
            var inspection = new Mock<IInspectionSettings>();
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(1);
            inspection.Setup(i => i.SubsamplingVertical).Returns(1);
            var control = TextInspectionControl.Instance;
            control.CustomSettings = settings.Object;
            // The static inspection settings give subsampling 1 in both directions; they are reset
            // in finally.
            Brilato.Core.Inspection.ZoneProcessingControl<ITextInspectionSettings, TextInspectionZone>.CustomInspectionSettings = inspection.Object;
            try
            {
                // the live print lies 3 px right and 2 px down of the reference
                using (var reference = PrintBlocks(200, 120, 0, 0))
                using (var live = PrintBlocks(200, 120, 3, 2))
                using (var registered = new ExclusiveNativeBuffer("registered", 200, 120) { ColumnsInUse = 200, RowsInUse = 120 })
                {
                    // The zone keeps a 20-pixel margin on every side, more than the shift of 3 and
                    // 2 pixels.
                    var zone = new Rectangle(20, 20, 160, 80);
                    var detection = new FeatureDetection(reference, zone);
                    detection.FindGridsRegistrationOffsets(live, Point.Empty);
                    // The found offsets are applied to the live print, and the result is written
                    // into registered.
                    detection.ApplyRegistrationOffsetsToImage(live, registered);
                    // Every zone pixel must equal the reference, so the shift was undone exactly.
                    for (int y = zone.Top; y < zone.Bottom; y++)
                        for (int x = zone.Left; x < zone.Right; x++)
                            Assert.Equal(((uint*)reference.Row(y))[x], ((uint*)registered.Row(y))[x]);
                }
            }
            finally
            {
                // Restores the text control and the static settings for the tests that follow.
                control.CustomSettings = default;
                Brilato.Core.Inspection.ZoneProcessingControl<ITextInspectionSettings, TextInspectionZone>.CustomInspectionSettings = null;
            }
        }

        [Fact]
        public void FineInspectionFlagsAPixelOutsideMinMaxAndNoneInside()
        {
            const int size = 16;
            // The services registered here are disposed in finally.
            var services = new RegisteredServices();
            var inspection = new Mock<IInspectionSettings>();
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(1);
            inspection.Setup(i => i.SubsamplingVertical).Returns(1);
            inspection.Setup(i => i.UseFineInspection).Returns(true);
            // Each mocked settings object answers Types before it is added to
            // ServiceExtensions.Settings.
            inspection.As<ISettings>().Setup(i => i.Types).Returns(new[] { SettingsType.Inspection });
            var roll = new Mock<IRollSettings>();
            roll.Setup(r => r.ImagesPerLane).Returns(1);
            var repeat = new Mock<IRepeatSettings>();
            // The repeat settings hand back the inspection and roll mocks for their types.
            repeat.Setup(r => r[SettingsType.Inspection]).Returns((ISettings)inspection.Object);
            repeat.Setup(r => r[SettingsType.Roll]).Returns(roll.As<ISettings>().Object);
            var lane = new Mock<ILane>();
            // LeftCam is not set up, so Moq returns 0 and the lane spans the 16 columns.
            lane.Setup(l => l.RightCam).Returns(size);
            lane.Setup(l => l.Enabled).Returns(true);
            var snapshotLanes = new Mock<JalbeNix.ServiceRegistry.ServiceContracts.ISnapshotLaneService>();
            snapshotLanes.Setup(s => s.SnapshotInspectionLanes).Returns(new[] { lane.Object });
            var text = new Mock<ITextInspectionSettings>();
            var texture = new Mock<TubeContracts.Configuration.Inspection.ITextureInspectionSettings>();
            Brilato.Core.TextInspection.TextInspectionControl.Instance.CustomSettings = text.Object;
            Brilato.Core.TextureInspection.TextureInspectionControl.Instance.CustomSettings = texture.Object;
            // The singletons, the debug-image action and the gray-only flag are saved here and
            // restored in finally.
            var memory = Brilato.Core.tsMemory.Instance;
            var production = Brilato.Core.tsProductionData.Instance;
            var writeDebugImage = Brilato.Core.ImageProcessing.ImageTask.WriteDebugImageAction;
            var grayOnly = Brilato.Core.InspectionConfig.nqColorInspectionSettings.IsGrayScaleOnly;
            var planes = new List<IDisposable>();
            // Plane fills every byte of each row, size * bpp of them, with value and keeps the
            // buffer for disposal in finally.
            ExclusiveNativeBuffer Plane(byte value, int bpp = 4)
            {
                var plane = new ExclusiveNativeBuffer("plane", size, size, bpp) { ColumnsInUse = size, RowsInUse = size };
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size * bpp; x++)
                        plane.Row(y)[x] = value;
                planes.Add(plane);
                return plane;
            }
            ExclusiveNativeBufferGrRGBTuple Tuple(byte value)
            {
                // signed planes: value ^ 0x80
                var tuple = new ExclusiveNativeBufferGrRGBTuple("tuple", size, size) { ColumnsInUse = size, RowsInUse = size };
                // All five planes get the same value with the top bit flipped.
                foreach (var plane in new[] { tuple.Gray, tuple.mGray, tuple.R, tuple.G, tuple.B })
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            plane.Row(y)[x] = (byte)(value ^ 0x80);
                planes.Add(tuple);
                return tuple;
            }
            try
            {
                using (new SettingsIsolation())
                {
                    ServiceExtensions.Settings.Add((ISettings)inspection.Object);
                    ServiceExtensions.Settings.Add(new Brilato.Core.ZoneProcessingSettings());
                    ServiceExtensions.Settings.Add(new Brilato.Core.SystemSettings.RegistrationSettings());
                    services.Add(new Mock<ISettingsService>(), ServiceType.Settings);
                    services.Add(new Mock<TubeContracts.IO.IStorageService>(), ServiceType.StorageService);
                    services.Add(snapshotLanes, ServiceType.SnapshotLane);
                    // The memory singleton gets a reference clone of zeros.
                    Brilato.Core.tsMemory.Instance = new Brilato.Core.tsMemory { mReferenceClone = Plane(0) };
                    Brilato.Core.tsProductionData.Instance = new Brilato.Core.tsProductionData();
                    Brilato.Core.tsProductionData.Instance.ZoneProcessing = new Brilato.Core.nqZoneProcessing(new List<Color>(), Color.Black);

                    // The zones are built from the mocked repeat settings and an all-zero plane.
                    var zones = new JalbeNix.AuxiliaryInspection.InspectionZonesInfo(repeat.Object, Plane(0));
                    // the reference allows 100..150 everywhere; the live print is 120 but 200 at (8, 7)
                    var live = Tuple(120);
                    // Only gray and green at (8, 7) get 200, above the maximum of 150.
                    live.Gray.Row(7)[8] = live.G.Row(7)[8] = 200 ^ 0x80;
                    var result = Plane(0, 1);
                    // The call writes into inspectionResults by reference.
                    var inspectionResults = new int[8, 64];
                    using (var filter = new TubeSpeedAlgorithms.nqBlobFilter { BlobFilterEnabled = true })
                    {
                        int defects = new TubeAlgorithms.nqFineInspection().ProfiledDefectDetectGrGSigned(null, zones.Lanes, zones.Images,
                            null, Tuple(100), Tuple(150), live, null, null, true, false, true, zones,
                            Plane(0xFF, 1), null, Plane(0, 1), 1, 0, 1, 0, filter, Plane(0, 1), result, ref inspectionResults,
                            Plane(0, 1), Plane(0, 1), Plane(0, 1), false);
                        // The single pixel outside 100 to 150 gives exactly one defect.
                        Assert.Equal(1, defects);
                    }
                    // Only (8, 7) may be 0xFF in the result plane; every other pixel stays 0.
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            Assert.Equal(x == 8 && y == 7 ? 0xFF : 0, result.Row(y)[x]);
                    // One is also counted in the first entry of inspectionResults.
                    Assert.Equal(1, inspectionResults[0, 0]);

                    // gray only, both directions: the reference mark at (5, 11) that the live print lacks
                    // is found live-to-ref, the live spot at (8, 7) ref-to-live; both must stay flagged
                    Brilato.Core.InspectionConfig.nqColorInspectionSettings.IsGrayScaleOnly = true;
                    var reference = Tuple(120);
                    // The reference gets a mark of 200 at (5, 11) in its mGray plane, and the live
                    // print gets one at (8, 7).
                    reference.mGray.Row(11)[5] = 200 ^ 0x80;
                    live.mGray.Row(7)[8] = 200 ^ 0x80;
                    // A fresh result plane, so flags from the first run cannot show up here.
                    var both = Plane(0, 1);
                    using (var filter = new TubeSpeedAlgorithms.nqBlobFilter { BlobFilterEnabled = true })
                        new TubeAlgorithms.nqFineInspection().ProfiledDefectDetectGrRGBSigned(null, zones.Lanes, zones.Images,
                            reference, Tuple(100), Tuple(150), live, Tuple(100), Tuple(150), true, true, true, zones,
                            Plane(0xFF, 1), null, Plane(0, 1), 1, 0, 1, 0, filter, Plane(0, 1), both, ref inspectionResults,
                            Plane(0, 1), Plane(0, 1), Plane(0, 1), false);
                    // Both spots must be flagged, each found in one direction.
                    for (int y = 0; y < size; y++)
                        for (int x = 0; x < size; x++)
                            Assert.Equal((x == 8 && y == 7) || (x == 5 && y == 11) ? 0xFF : 0, both.Row(y)[x]);
                }
            }
            finally
            {
                Brilato.Core.InspectionConfig.nqColorInspectionSettings.IsGrayScaleOnly = grayOnly;
                // The production data made by this test is disposed before the saved instance is
                // put back.
                Brilato.Core.tsProductionData.Instance?.Dispose();
                Brilato.Core.tsProductionData.Instance = production;
                Brilato.Core.ImageProcessing.ImageTask.WriteDebugImageAction = writeDebugImage;
                Brilato.Core.tsMemory.Instance = memory;
                Brilato.Core.TextInspection.TextInspectionControl.Instance.CustomSettings = default;
                Brilato.Core.TextureInspection.TextureInspectionControl.Instance.CustomSettings = default;
                // Disposes every plane and tuple that Plane and Tuple handed out.
                planes.ForEach(p => p.Dispose());
                services.Dispose();
            }
        }

        [Fact]
        public void CompressToByteWithMirrorXPacksTheRowInReverse()
        {
            // The row has eight one-word pixels holding 0 to 7.
            uint[] source = { 0, 1, 2, 3, 4, 5, 6, 7 };
            uint[] target = new uint[8];
            var compressor = new Brilato.Core.ImageProcessing.ColorChannelCompressToByte { MirrorX = true };
            fixed (uint* s = source)
            fixed (uint* t = target)
                compressor.Execute((IntPtr)s, (IntPtr)t, 8, 8, 1);
            // The eight values fill two target words; read as little-endian bytes they give 7, 6,
            // 5 and so on down to 0, so the row is reversed.
            Assert.Equal(new uint[] { 0x04050607, 0x00010203 }, target.Take(2));
        }

        [Fact]
        public void RawFilmIsWrittenAndItsFileNameCarriesTheMetadata()
        {
            var services = new RegisteredServices();
            // The distortion mock records SaveFilmCalibrationData, whose first argument is the
            // path of the film written.
            var distortion = new Mock<IDistortionService>();
            var ticket = new Mock<TubeContracts.QLink.IRollTicket>();
            // The ticket's article and order start the file name.
            ticket.Setup(t => t.ArticleID).Returns("FilmArticle");
            ticket.Setup(t => t.OrderID).Returns("4711");
            var orders = new Mock<TubeSystem.Workflow.IOrderService>();
            orders.Setup(o => o.CurrentRollTicket).Returns(ticket.Object);
            var roll = new Mock<IRollSettings>();
            // The repeat height of 350.5 reappears as rl in the name.
            roll.Setup(r => r.PhysicalRepeatHeight_mm).Returns(350.5);
            roll.As<ISettings>().Setup(r => r.Types).Returns(new[] { SettingsType.Roll });
            try
            {
                using (new SettingsIsolation())
                {
                    var scanMode = new Mock<IScanModeInspectionSetting>();
                    // These values reappear as px, camera resolution and height compensation in
                    // the metadata.
                    scanMode.Setup(m => m.StripeWidthTotalNumberOfUsedPixels).Returns(64);
                    scanMode.Setup(m => m.StripeCameraResolution_mm).Returns(0.085);
                    scanMode.Setup(m => m.HeightCompensationFactor).Returns(1.002);
                    scanMode.As<ISettings>().Setup(m => m.Types).Returns(new[] { SettingsType.ScanModeInspection });
                    ServiceExtensions.Settings.Add((ISettings)scanMode.Object);
                    ServiceExtensions.Settings.Add((ISettings)roll.Object);
                    services.Add(distortion, ServiceType.Distortion);
                    services.Add(orders, ServiceType.OrderService);
                    services.Add(new Mock<TubeContracts.IO.IStorageService>(), ServiceType.StorageService);
                    services.Add(new Mock<IStatusMessageService>(), ServiceType.StatusMessageService);

                    // a ring of 64 rows; two repeats of 16 rows follow each other from row 8
                    using (var ring = new ExclusiveNativeBuffer("ring", 64, 64) { ColumnsInUse = 64, RowsInUse = 64 })
                    {
                        for (int y = 0; y < 64; y++)
                            for (int x = 0; x < 64; x++)
                                ((uint*)ring.Row(y))[x] = (uint)(y * 0x010101);
                        var film = Brilato.Core.Film.FilmMaker.Instance;
                        // The first repeat takes rows 8 to 23; the second starts at 24, directly
                        // after it.
                        using (var first = ring.CreateCircularSnapShot(8, 16))
                            Assert.True(film.Record(ring, first));
                        using (var second = ring.CreateCircularSnapShot(24, 16))
                            Assert.True(film.Record(ring, second));
                        film.Stop();
                        // Waits up to 400 times 50 ms, 20 seconds, until recording has ended and
                        // the save has been called.
                        for (int i = 0; i < 400 && (film.IsRecording || !distortion.Invocations.Any(c => c.Method.Name == "SaveFilmCalibrationData")); i++)
                            System.Threading.Thread.Sleep(50);
                    }

                    // Single also requires exactly one save.
                    var saved = (string)distortion.Invocations.Single(c => c.Method.Name == "SaveFilmCalibrationData").Arguments[0];
                    try
                    {
                        // TotalHeight 32 is the two repeats of 16 rows.
                        string expected = "FilmArticle_4711_RawFilm(" + AuxiliaryFunctions.Simulation.FileNameParser.BuildMetaDataString(new AuxiliaryFunctions.Simulation.MetaData
                        {
                            Width = 64, TotalHeight = 32, Height = 16, Count = 2, NumberOfUsedPixel = 64, RepeatLength = 350.5,
                            CameraResolution = 0.085, HeightCompensation = 1.002
                        }) + ")_";
                        Assert.StartsWith(expected, System.IO.Path.GetFileName(saved));
                        Assert.Contains("w=64,th=32,h=16,c=2,px=64,rl=350.5", saved);
                        byte[] bytes = System.IO.File.ReadAllBytes(saved);
                        // 32 rows of 64 pixels of 4 bytes are 8192 bytes.
                        Assert.Equal(64 * 32 * 4, bytes.Length);
                        // row 0 of the film is ring row 8, row 31 ring row 39; alpha forced to 0xFF
                        Assert.Equal(new byte[] { 8, 8, 8, 0xFF }, bytes.Take(4).ToArray());
                        // Row 31 starts at byte 31 * 64 * 4 = 7936.
                        Assert.Equal(new byte[] { 39, 39, 39, 0xFF }, bytes.Skip(31 * 64 * 4).Take(4).ToArray());
                    }
                    finally
                    {
                        // The written film is deleted even when an assert fails.
                        System.IO.File.Delete(saved);
                    }
                }
            }
            finally
            {
                services.Dispose();
            }
        }
    }
}
