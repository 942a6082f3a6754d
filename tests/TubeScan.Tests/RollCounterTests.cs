/*
 * Checks the roll counter and the classification of defect size per lane. The first test feeds the
 * counter inspected, duplicated and not-inspected repeats. It checks the counts, the defective
 * lanes and images reported, and the reset on Swap. The other two tests classify lanes from a
 * coarse defect grid, relative or absolute, and from the blobs of a filtered mask, with settings
 * mocks in the global registry.
 */
using System.Linq;
using Brilato.Core;
using Brilato.Core.Services;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Inspection;
using Xunit;

namespace TubeScan.Tests
{
    public unsafe class RollCounterTests
    {
        /// <summary>
        /// Mock lanes 100 camera pixels wide: lane i covers i * 100 to i * 100 + 100.
        /// </summary>
        private static ILane[] Lanes(int count) => Enumerable.Range(0, count).Select(i =>
        {
            var lane = new Mock<ILane>();
            lane.Setup(l => l.Index).Returns(i);
            lane.Setup(l => l.LeftCam).Returns(i * 100);
            lane.Setup(l => l.RightCam).Returns(i * 100 + 100);
            return lane.Object;
        }).ToArray();

        [Fact]
        public void CounterCountsInspectedAndDefectiveRepeatsPerLaneAndResets()
        {
            // The registered roll counter is saved here, and the finally block puts it back after
            // removing the test's counter.
            var former = ServiceExtensions.Services[ServiceType.RollCounter] as IService;
            var counter = new RollCounterService();
            try
            {
                var lanes = Lanes(2);
                var grid = new int[8, 64];
                // The grid is indexed [image, lane], as the cell counts of the classification test
                // read, so this gives 3 cells in image 1 of lane 1.
                grid[1, 1] = 3;
                LaneType defectiveLanes = default;
                // One flag per image; the counter is expected to set only index 1.
                var images = new bool[4];

                // Lane 1 is classed Medium, and the call returns true for a defective repeat.
                Assert.True(counter.AddInspectedRepeat(grid, lanes, ref defectiveLanes, images, new[] { LaneDefectSize.None, LaneDefectSize.Medium }));
                Assert.Equal(LaneType.Get(1), defectiveLanes);
                Assert.Equal(new[] { false, true, false, false }, images);

                // the next repeat is counted as the last one was
                var sizes = new LaneDefectSizeClassification(2);
                // Counts a copy of the previous repeat and fills sizes with its classes, so lane 1
                // is Medium again.
                Assert.True(counter.DuplicateLastRepeat(ref defectiveLanes, images, sizes));
                Assert.Equal(LaneDefectSize.Medium, sizes.Lanes[1]);

                // An empty grid and no sizes give a clean repeat, so the call returns false.
                Assert.False(counter.AddInspectedRepeat(new int[8, 64], lanes, ref defectiveLanes, images, new LaneDefectSize[2]));
                counter.AddNotInspectedRepeat(lanes);

                // Two inspected repeats, one duplicated repeat and one not-inspected repeat make
                // 4.
                Assert.Equal(4, counter.RepeatCount);
                // Repeats 1 and 2 were Medium, and none reached Large.
                Assert.Equal(2, counter.GetDefectiveRepeatCount(false, LaneDefectSize.Medium, 4));
                Assert.Equal(0, counter.GetDefectiveRepeatCount(false, LaneDefectSize.Large, 4));
                // With the first argument true the count rises to 3 of the 4 repeats, so one of
                // the two non-defective repeats is counted too.
                Assert.Equal(3, counter.GetDefectiveRepeatCount(true, LaneDefectSize.Small, 4));

                bool beforeReset = false;
                // The handler records whether the count was still 4 when BeforeReset fired.
                counter.BeforeReset += () => beforeReset = counter.RepeatCount == 4;
                counter.Swap();
                Assert.True(beforeReset);
                Assert.Equal(0, counter.RepeatCount);
                // After the reset there is no last repeat to duplicate.
                Assert.False(counter.DuplicateLastRepeat(ref defectiveLanes, images, sizes));
            }
            finally
            {
                ServiceExtensions.Services.Unregister(counter);
                if (former != null)
                    ServiceExtensions.Register(former);
            }
        }

        [Fact]
        public void LaneDefectSizeIsClassifiedFromTheCoarseGridRelativeOrAbsolute()
        {
            var rollMap = new Mock<IRollMapSettings>();
            rollMap.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.RollMap });
            rollMap.Setup(s => s.UseRelativeDefectSizeClassification).Returns(true);
            rollMap.Setup(s => s.MediumSizeFactor).Returns(5);
            rollMap.Setup(s => s.LargeSizeFactor).Returns(25);
            rollMap.Setup(s => s.MediumSizeAbsoluteMM2).Returns(1);
            rollMap.Setup(s => s.LargeSizeAbsoluteMM2).Returns(4);
            var hardware = new Mock<IHardwareSettings>();
            hardware.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.Hardware });
            hardware.Setup(s => s.StripeCameraResolutionMM).Returns(0.125);
            var inspection = new Mock<IDefectInspectionSetting>();
            inspection.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.DefectInspection });
            // With a camera resolution of 0.125 mm, a grid of 4 px gives a cell side of 4 * 0.125
            // = 0.5 mm.
            inspection.Setup(s => s.GridX).Returns(4);
            inspection.Setup(s => s.GridY).Returns(4);

            using (new SettingsIsolation())
            {
                ServiceExtensions.Settings.Add((ISettings)rollMap.Object);
                ServiceExtensions.Settings.Add((ISettings)hardware.Object);
                ServiceExtensions.Settings.Add((ISettings)inspection.Object);

                // lane 0: 2 cells; lane 1: 3 + 3 cells over two images; lane 2: 30 cells; lane 3: none.
                // The cells of images past ImagesPerLane are not counted.
                var grid = new int[8, 64];
                grid[0, 0] = 2;
                grid[0, 1] = 3;
                grid[1, 1] = 3;
                // Row 2 is the third image; with 2 images passed below, these 50 cells are
                // ignored, or lane 1 would reach Large.
                grid[2, 1] = 50;
                grid[1, 2] = 30;
                var relative = new LaneDefectSizeClassification(4);
                // The expected classes match cell counts of 2, 6 and 30 set against the factors 5
                // and 25.
                relative.ClassificateCoarse(grid, Lanes(4), 2);
                Assert.Equal(new[] { LaneDefectSize.Small, LaneDefectSize.Medium, LaneDefectSize.Large, LaneDefectSize.None }, relative.Lanes);

                // absolute: a cell is 0.5 x 0.5 mm = 0.25 mm²
                rollMap.Setup(s => s.UseRelativeDefectSizeClassification).Returns(false);
                var absolute = new LaneDefectSizeClassification(4);
                absolute.ClassificateCoarse(grid, Lanes(4), 2);
                // 2 cells make 0.5 mm², under 1; 6 cells make 1.5 mm², between 1 and 4; 30 cells
                // make 7.5 mm², over 4.
                Assert.Equal(new[] { LaneDefectSize.Small, LaneDefectSize.Medium, LaneDefectSize.Large, LaneDefectSize.None }, absolute.Lanes);
            }
        }
            [Fact]
        public void LaneDefectSizeIsTheLargestOfTheBlobsInTheLane()
        {
            var rollMap = new Mock<IRollMapSettings>();
            rollMap.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.RollMap });
            rollMap.Setup(s => s.UseRelativeDefectSizeClassification).Returns(true);
            // Against the 2 x 2 minimum blob of 4 px, the 50 px blob is 12.5 times that, above the
            // factor 10.
            rollMap.Setup(s => s.MediumSizeFactor).Returns(2);
            rollMap.Setup(s => s.LargeSizeFactor).Returns(10);
            var hardware = new Mock<IHardwareSettings>();
            hardware.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.Hardware });
            hardware.Setup(s => s.StripeCameraResolutionMM).Returns(0.125);

            // A 300 x 6 mask covers lanes 0 to 2; lane 3 starts at pixel 300 and gets no blob.
            using (new SettingsIsolation())
            using (var mask = new Native.ExclusiveNativeBuffer("mask", 300, 6))
            using (var filter = new TubeSpeedAlgorithms.nqBlobFilter { BlobFilterEnabled = true, MinBlobWidth = 2, MinBlobHeight = 2 })
            using (var secondary = new TubeSpeedAlgorithms.nqBlobFilter())
            using (var matrix = new TubeSpeedAlgorithms.nqBlobFilter())
            {
                ServiceExtensions.Settings.Add((ISettings)rollMap.Object);
                ServiceExtensions.Settings.Add((ISettings)hardware.Object);
                // Fills a rectangle of the mask with 255.
                void Blob(int left, int top, int width, int height)
                {
                    for (int y = top; y < top + height; y++)
                        for (int x = left; x < left + width; x++)
                            mask.Row(y)[x] = 255;
                }
                // lane 0: 3x3 (2.25 times the smallest blob); lanes 1 and 2: 2x2 across their border;
                // lane 2: 10x5 too
                Blob(10, 1, 3, 3);
                // Columns 199 and 200 straddle the border between lanes 1 and 2 at 200.
                Blob(199, 1, 2, 2);
                // Columns 250 to 259 and rows 0 to 4, all in lane 2.
                Blob(250, 0, 10, 5);
                filter.ApplyInPlace(mask, null, null, secondary, matrix, false);
                // Each of the three rectangles is a separate blob of at least 2 x 2.
                Assert.Equal(3, filter.GetBlobCount());

                var sizes = new LaneDefectSizeClassification(4);
                sizes.Classificate(filter, Lanes(4));
                // The 2 x 2 blob makes lane 1 Small, while lane 2 takes Large from the 10 x 5, the
                // larger of its two blobs.
                Assert.Equal(new[] { LaneDefectSize.Medium, LaneDefectSize.Small, LaneDefectSize.Large, LaneDefectSize.None }, sizes.Lanes);
            }
        }
    }
}
