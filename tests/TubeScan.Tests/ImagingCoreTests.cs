/*
 * Checks native image kernels on small synthetic images whose expected outcome can be worked out
 * by hand. The kernels cover block registration, flood fill, binary morphology, and stripe copy
 * from camera memory into a ring buffer. They also cover blob filtering with size limits and
 * recipes, the compressed defect stream, fine-inspection band checks with snow removal, column
 * histograms and NCC registration. Texture gives a gray pattern from products of x and y with
 * large constants, which the registration tests shift by known amounts. Images live in
 * ExclusiveNativeBuffer objects or on the stack, and every native filter or pinned handle is
 * released at the end of its test.
 */
using System;
using System.Drawing;
using System.Linq;
using ImagingCore;
using ImagingCore.Contracts;
using Native;
using TubeSpeedAlgorithms;
using TubeSpeedBaseAlgorithms;
using Xunit;

namespace TubeScan.Tests
{
    public unsafe class ImagingCoreTests
    {
        /// <summary>A textured gray image: value from a hash of (x, y).</summary>
        private static byte Texture(int x, int y) => (byte)((x * 73856093 ^ y * 19349663) >> 3);

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void RegistrationFindsAKnownShiftInALiveRing(bool squared, bool easyClimbDown)
        {
            // live = reference moved by (3, -2); the live image sits in a ring, starting at line 60 of 64
            const int w = 40, h = 32;
            // The 64-row ring is larger than the 32-row image, so the snapshot taken at row 60
            // runs through rows 60 to 63, then wraps to rows 0 to 27.
            using (var reference = new ExclusiveNativeBuffer("ref", w, h, bpp: 1))
            using (var ring = new ExclusiveNativeBuffer("ring", w, 64, true, 1))
            {
                var live = ring.CreateCircularSnapShot(60, h);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        reference.Row(y)[x] = Texture(x, y);
                        // live(x, y) = ref(x - 3, y + 2), so the content at reference (x, y) shows
                        // up at live (x + 3, y - 2), the expected shift (3, -2).
                        live.Row(y)[x] = Texture(x - 3, y + 2);
                    }
                // Both cost functions see the same inputs; only the SAD case is also run with
                // easyClimbDown.
                IRegistration registration = squared ? (IRegistration)new SumOfSquaredDifferencesAvx2() : new SumOfAbsoluteDifferencesAvx2();
                var pattern = new Rectangle(12, 10, 12, 10);
                registration.InitDownSampling(reference.MemoryPtr, reference.Stride, new Size(w, h), pattern, new Size(5, 5), true, easyClimbDown);
                // TopLine and CircularRowsMask carry the snapshot's wrap into Process, which reads
                // the live rows across the ring end.
                registration.Process(live.MemoryPtr, live.Stride, new Size(w, h), pattern, new Size(5, 5), live.TopLine, live.CircularRowsMask, true,
                    out Point shift, out double quality);
                Assert.Equal(new Point(3, -2), shift);
                // Inside the pattern the live image is an exact shifted copy, so the quality is
                // expected at 1.0 to six places.
                Assert.Equal(1.0, quality, 6);
            }
        }

        [Fact]
        public void FloodFillStopsAtTheEdgeAndTheBoundsMask()
        {
            // source: a dark 4x3 field (columns 1..4) in a bright 6x3 image; bounds forbid column 4
            const int w = 6, h = 3;
            // All three buffers are 6 x 3 with stride 6; dst starts at 255, so the pixels the fill
            // reaches are the ones that become 0.
            byte* src = stackalloc byte[w * h];
            byte* dst = stackalloc byte[w * h];
            byte* bounds = stackalloc byte[w * h];
            for (int i = 0; i < w * h; i++)
            {
                int x = i % w;
                src[i] = (byte)(x >= 1 && x <= 4 ? 10 : 200);
                dst[i] = 255;
                bounds[i] = (byte)(x == 4 ? 0 : 255);
            }
            // The seed (2, 1) lies in the dark field at 10. A tolerance of 20 keeps the fill off
            // the 200 pixels, and bounds of 0 at column 4 stop it there, leaving columns 1 to 3
            // filled.
            new FloodFill().Process((IntPtr)src, w, new Size(w, h), true, (IntPtr)bounds, new Point(2, 1), 20, false, 0, 255, (IntPtr)dst, w);
            // Only the middle row, starting at byte w, is compared; '#' marks a 0.
            var row = new string(Enumerable.Range(0, w).Select(x => dst[w + x] == 0 ? '#' : '.').ToArray());
            Assert.Equal(".###..", row);
        }

        [Fact]
        public void BinaryMorphologyErodesAndDilatesASquare()
        {
            // a 3x3 white square in a 7x7 black image; a 3x3 element erodes it to its centre and
            // dilates it to 5x5
            const int n = 7;
            byte* image = stackalloc byte[n * n];
            byte* eroded = stackalloc byte[n * n];
            byte* dilated = stackalloc byte[n * n];
            for (int i = 0; i < n * n; i++)
                image[i] = (byte)(i % n >= 2 && i % n <= 4 && i / n >= 2 && i / n <= 4 ? 255 : 0);
            var morphology = new BinaryMorphology();
            var all = new Rectangle(0, 0, n, n);
            // Only the last two arguments differ between the calls: (255, 0) gives the eroded
            // result and (0, 255) the dilated one checked below.
            morphology.Process((IntPtr)image, n, new Size(n, n), all, (IntPtr)eroded, new Size(3, 3), 255, 0);
            morphology.Process((IntPtr)image, n, new Size(n, n), all, (IntPtr)dilated, new Size(3, 3), 0, 255);
            // Erosion keeps only (3,3), the one pixel whose 3 x 3 neighbourhood is all white.
            // Dilation grows the square by one pixel on each side, to 5 x 5 = 25 pixels, and
            // leaves corner (0,0) black.
            Assert.Equal(1, Enumerable.Range(0, n * n).Count(i => eroded[i] == 255));
            Assert.Equal(255, eroded[3 * n + 3]);
            Assert.Equal(25, Enumerable.Range(0, n * n).Count(i => dilated[i] == 255));
            Assert.Equal(0, dilated[0]);
        }

        [Fact]
        public void StripeCopyPlacesCameraStripesSideBySideAtTheirRingRows()
        {
            // two cameras, sensor 4 px wide; camera 1 is left of camera 0, one line above it in the ring.
            // Each uses 2 px after a padding of 1 and skips its first line; pixel = camera * 100 + line * 10 + column
            const int sensorWidth = 4, lines = 3;
            var dma = new IntPtr[2];
            var memory = new uint[2][];
            var handles = new System.Runtime.InteropServices.GCHandle[2];
            for (int c = 0; c < 2; c++)
            {
                memory[c] = Enumerable.Range(0, sensorWidth * lines).Select(i => (uint)(c * 100 + i / sensorWidth * 10 + i % sensorWidth)).ToArray();
                handles[c] = System.Runtime.InteropServices.GCHandle.Alloc(memory[c], System.Runtime.InteropServices.GCHandleType.Pinned);
                dma[c] = handles[c].AddrOfPinnedObject();
            }
            using (var ring = new ExclusiveNativeBuffer("ring", 4, 8, true))
            {
                nqBaseAlgorithms.CopyStripe(ring.MemoryPtr, new long[] { 7, 6 }, ring.CircularRowsMask, dma, 2, sensorWidth, 4,
                    new[] { 1, 0 }, new[] { 1, 1 }, new[] { 2, 2 }, 1);
                // ring row 7 holds camera 1's second line and camera 0's first; camera 0's second wraps to row 0
                Assert.Equal(new[] { 121, 122, 11, 12 }, Enumerable.Range(0, 4).Select(x => ring.Int32[x, 7]));
                Assert.Equal(new[] { 111, 112 }, Enumerable.Range(0, 2).Select(x => ring.Int32[x, 6]));
                Assert.Equal(new[] { 21, 22 }, Enumerable.Range(2, 2).Select(x => ring.Int32[x, 0]));
            }
            // The DMA arrays stay pinned through CopyStripe and the checks; only then are the
            // handles released.
            foreach (var handle in handles)
                handle.Free();
        }

        /// <summary>A 1-byte mask from rows of '#' (defect) and '.'.</summary>
        private static ExclusiveNativeBuffer Mask(params string[] rows)
        {
            // Width comes from the first row and height from the row count, as a 1-byte-per-pixel
            // buffer; '#' becomes 255.
            var mask = new ExclusiveNativeBuffer("mask", rows[0].Length, rows.Length, bpp: 1);
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    mask.Row(y)[x] = (byte)(rows[y][x] == '#' ? 255 : 0);
            return mask;
        }

        [Fact]
        public void BlobFilterKeepsBlobsOfTheMinimumSizeAndBoundsThem()
        {
            using (var mask = Mask(
                "##......",
                "##...#..",
                "......#.",
                "#.....#.",
                "........"))
            {
                var filter = BlobsFiltering.New();
                try
                {
                    filter->MinBlobWidth = 2;
                    filter->MinBlobHeight = 3;
                    int volume = filter->ApplyInPlace(mask.Width, mask.Height, mask.Stride, mask.MemoryPtr.ToPointer(), null, null, null, null, null, false);
                    // the 2x2 square (wide enough) and the diagonal line (3 high) stay; the single pixel goes
                    Assert.Equal(2, filter->BlobCount);
                    Assert.Equal(7, volume);
                    int l, t, r, b;
                    // Blob 2 here is the diagonal line; its bounds are inclusive, columns 5 to 6
                    // and rows 1 to 3.
                    Assert.True(filter->GetBlobBounds(2, &l, &t, &r, &b));
                    Assert.Equal(new[] { 5, 1, 6, 3 }, new[] { l, t, r, b });
                    // ApplyInPlace clears the dropped single pixel at (0,3) in the mask, while the
                    // diagonal's pixel at (5,1) stays 255.
                    Assert.Equal(0, mask.Row(3)[0]);
                    Assert.Equal(255, mask.Row(1)[5]);
                }
                finally
                {
                    BlobsFiltering.Delete(filter);
                }
            }
        }

        [Fact]
        public void BlobTheSizesRefuseIsKeptWhenOneRecipeAcceptsIt()
        {
            using (var mask = Mask(
                "##......",
                "##...#..",
                "......#.",
                "#.....#.",
                "........"))
            {
                var f = BlobsFiltering.New();
                try
                {
                    // With a 4 x 4 minimum, none of the three blobs passes on size alone, so only
                    // a recipe can keep one.
                    f->MinBlobWidth = f->MinBlobHeight = 4;
                    // recipe 0 takes streaks 3 high; recipe 1 sets a streak no blob reaches
                    f->SetRecipeLimit(f->RecipeMinBlobStreakHeight, 0, 3);
                    f->SetRecipeLimit(f->RecipeMinBlobStreakWidth, 1, 5);
                    int volume = f->ApplyInPlace(mask.Width, mask.Height, mask.Stride, mask.MemoryPtr.ToPointer(), null, null, null, null, null, false);
                    Assert.Equal(1, f->BlobCount);   // the diagonal line only
                    Assert.Equal(3, volume);
                    // The 2 x 2 square passes neither the size limits nor a recipe, so it is
                    // cleared.
                    Assert.Equal(0, mask.Row(0)[0]);
                }
                finally
                {
                    BlobsFiltering.Delete(f);
                }
            }
        }

        [Fact]
        public void DefectStreamWrittenByTheBlobFilterReconstructsTheBlob()
        {
            using (var mask = Mask(
                "......",
                ".#.#..",
                "..##..",
                "......"))
            using (var live = new ExclusiveNativeBuffer("live", 6, 4))
            using (var image = new ExclusiveNativeBuffer("image", 6, 4))
            {
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 6; x++)
                        ((uint*)live.Row(y))[x] = (uint)(0x010203 * (y * 6 + x));
                var filter = BlobsFiltering.New();
                byte* stream = stackalloc byte[256];
                try
                {
                    filter->ApplyInPlace(6, 4, mask.Stride, mask.MemoryPtr.ToPointer(), null, null, null, null, null, false);
                    int written = filter->WriteSingleDefectToMemoryStream(stream, live.MemoryPtr.ToPointer(), live.Stride, 0, 1, 0, null);
                    // The stream holds the run bytes followed by 3 colour bytes per blob pixel;
                    // the mask blob has 4 pixels, hence 12 colour bytes.
                    Assert.Equal(filter->LastRleSize + 4 * 3, written);
                    // 1, 1, 3, 2 are the blob's bounding box corners, (1,1) to (3,2), as drawn in
                    // the mask.
                    image.ReconstructBgrCompressedDefectStream((IntPtr)stream, 1, 1, 3, 2, filter->LastRleBlocks, filter->LastRleSize);
                }
                finally
                {
                    BlobsFiltering.Delete(filter);
                }
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 6; x++)
                    {
                        // A reconstructed pixel has alpha 0xFF over the live colour; pixels
                        // outside the blob must stay 0.
                        uint expected = mask.Row(y)[x] != 0 ? 0xFF000000u | ((uint*)live.Row(y))[x] : 0u;
                        Assert.Equal(expected, ((uint*)image.Row(y))[x]);
                    }
            }
        }
            [Fact]
        public void FineInspectionKernelsMarkOutOfBandPixelsAndRemoveSnow()
        {
            // live gray 100 everywhere but a 3x3 patch at 200 and a lone pixel at 0; band 90..110
            using (var live = new ExclusiveNativeBuffer("live", 8, 8))
            using (var avg = new ExclusiveNativeBufferGrRGBTuple("avg", 8, 8))
            using (var min = new ExclusiveNativeBufferGrRGBTuple("min", 8, 8))
            using (var max = new ExclusiveNativeBufferGrRGBTuple("max", 8, 8))
            using (var defect = new ExclusiveNativeBuffer("defect", 8, 8))
            using (var prepared = new ExclusiveNativeBuffer("prepared", 8, 8))
            using (var temp = new ExclusiveNativeBuffer("temp", 8, 8))
            {
                live.Fill(100);
                for (int y = 1; y <= 3; y++)
                    for (int x = 1; x <= 3; x++)
                        ((uint*)live.Row(y))[x] = 0xFFC8C8C8;
                ((uint*)live.Row(6))[6] = 0;
                min.ColumnsInUse = max.ColumnsInUse = 8;
                for (int y = 0; y < 8; y++)
                    for (int x = 0; x < 8; x++)
                    {
                        // The band limits are stored with the top bit flipped (value ^ 0x80), the
                        // form the signed-byte kernels below compare in.
                        min.Gray.Row(y)[x] = 90 ^ 0x80;
                        max.Gray.Row(y)[x] = 110 ^ 0x80;
                    }
                nqAlgorithms.fastBGRASplitToGrGSignedByte(live, avg, 1 / 3.0, 1 / 3.0, 1 / 3.0);
                nqAlgorithms.fastLowerOrEqualAndGreaterOrEqualSignedByte(avg.Gray, min.Gray, max.Gray, defect);
                // The 9 patch pixels at 200 and the lone pixel at 0 fall outside 90..110, giving
                // 10 defect pixels.
                Assert.Equal(10, Enumerable.Range(0, 64).Count(i => defect.Row(i / 8)[i % 8] == 0xFF));
                // snow removal: a defect pixel stays with at least 3 of 8 defect neighbours
                nqAlgorithms.fastShrinkNof8(defect, prepared, temp, 3, 1);
                // The lone pixel has no defect neighbours and is removed, while the patch's
                // diagonal survives; (0,1), left of the patch, never was a defect.
                Assert.Equal(0, prepared.Row(6)[6]);
                Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, new[] { prepared.Row(1)[1], prepared.Row(2)[2], prepared.Row(3)[3] });
                Assert.Equal(0, prepared.Row(1)[0]);
            }
        }
            [Fact]
        public void ColumnHistogramsFindTheWebMovementInX()
        {
            // a bright column at x = 10 in the reference and at x = 12 in the live ring snapshot
            using (var reference = new ExclusiveNativeBuffer("ref", 32, 8))
            using (var ring = new ExclusiveNativeBuffer("ring", 32, 8, true))
            {
                // The snapshot starts at ring row 5, so its 8 rows wrap after ring row 7.
                var live = ring.CreateCircularSnapShot(5, 8);
                for (int y = 0; y < 8; y++)
                {
                    ((uint*)reference.Row(y))[10] = 0xFFFFFF;
                    ((uint*)live.Row(y))[12] = 0xFFFFFF;
                }
                const int left = 6, width = 10, move = 4;
                // The histograms span width + 2 * move = 18 columns, so the 8 differences cover
                // shifts from -4 to +3, each at index shift + move.
                var referenceHistogram = new int[width + 2 * move];
                var liveHistogram = new int[width + 2 * move];
                var difference = new long[2 * move];
                nqBaseAlgorithms.fastCalculateXHistogram(reference, left, width, 0, 0, 8, referenceHistogram);
                nqBaseAlgorithms.fastCalculateXHistogram(live, left, width, move, 0, 8, liveHistogram);
                nqBaseAlgorithms.fastCalculateSumOfAbsDiffFromI32ToI64(referenceHistogram, liveHistogram, 2 * move, 0, width, difference);
                int best = Array.IndexOf(difference, difference.Min());
                // The bright column moves from x 10 to x 12, so the smallest difference lies at
                // index move + 2 = 6.
                Assert.Equal(2, best - move);
            }
        }
            [Fact]
        public void FastNccFindsTheShiftOfTheLiveImage()
        {
            // the project's NCC fine registration on the luma and summed-area kernels:
            // live = reference moved right by 2 and up by 3
            using (var reference = new ExclusiveNativeBuffer("ref", 128, 128))
            using (var live = new ExclusiveNativeBuffer("live", 128, 128))
            {
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        ((uint*)reference.Row(y))[x] = Texture(x, y) * 0x010101u;
                        ((uint*)live.Row(y))[x] = Texture(x - 2, y + 3) * 0x010101u;
                    }
                var ncc = new Brilato.Core.nqFastNcc64x64();
                ncc.SetupTemplateImage(reference, 32, 32);
                ncc.SetupLiveImage(live, 32, 32);
                double score = ncc.Registration(false, false, 0, out int x0, out int y0);
                // live(x, y) = ref(x - 2, y + 3), so the expected offset is (2, -3): right by 2
                // and up by 3.
                Assert.Equal(new Point(2, -3), new Point(x0, y0));
                // The score is passed as the failure message, so a miss shows how close the match
                // came.
                Assert.True(score > 0.999, score.ToString());
            }
        }
    }
}
