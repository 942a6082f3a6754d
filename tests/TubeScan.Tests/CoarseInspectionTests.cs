/*
 * Runs the coarse inspection through an inspection registry on one repeat whose live image differs
 * from the reference only by a black spot, then checks the reported defect area and the result
 * mask. Mocks supply the settings, two lanes, the reference and the snapshot. The min and max
 * references are built from the reference before the inspection is registered, initialized and
 * run. The process-wide tsMemory instance and the static settings list are changed for the run, so
 * the old instance is restored and every kept buffer is disposed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Brilato.Core;
using CoarseInspection;
using JalbeNix.AuxiliaryInspection;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using Xunit;

namespace TubeScan.Tests
{
    public unsafe class CoarseInspectionTests
    {
        private class Buffers : ICoarseInspectionBuffers
        {
            public ExclusiveNativeBufferGrRGBTuple LiveSums { get; set; }
            public ExclusiveNativeBufferGrRGBTuple LiveAverage { get; set; }
            public ExclusiveNativeBufferGrRGBTuple MinReference { get; set; }
            public ExclusiveNativeBufferGrRGBTuple MaxReference { get; set; }
            public InspectionZonesInfo ZoneInfo { get; set; }
        }

        [Fact]
        public void LiveRepeatWithAPaintedSpotHasADefectAtTheSpotOnlyAgainstTheMinMaxReferences()
        {
            const int width = 128, height = 96, grid = 4;
            var services = new RegisteredServices();
            var disposables = new List<IDisposable>();
            // Every buffer created through Keep is disposed in the finally block, in the order it
            // was created.
            T Keep<T>(T d) where T : IDisposable { disposables.Add(d); return d; }
            ExclusiveNativeBufferGrRGBTuple Tuple(string name) => Keep(new ExclusiveNativeBufferGrRGBTuple(name, width, height));

            // the print: vertical stripes 32 px wide in four colours; the spot: black, 8 x 8 px in lane 1, image 1
            uint[] stripes = { 0xFFC0C0C0, 0xFF90B0E0, 0xFFE0A080, 0xFFB0E090 };
            // The spot covers x 76..83 and y 56..63. Both ranges start at multiples of the grid of
            // 4, so the spot fills exactly grid cells 19..20 across and 14..15 down.
            var spot = new Rectangle(76, 56, 8, 8);
            // The reference holds only the stripes, and the ring holds the stripes plus the spot,
            // so the spot is the only difference between them.
            var reference = Keep(new ExclusiveNativeBuffer("reference", width, height));
            var ring = Keep(new ExclusiveNativeBuffer("ring", width, height, true));
            const long topLine = 100; // the repeat wraps the end of the ring
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    ((uint*)reference.Row(y))[x] = stripes[x / 32];
                    ((uint*)ring.Row(topLine + y))[x] = spot.Contains(x, y) ? 0xFF000000 : stripes[x / 32];
                }
            var snapshot = ring.CreateCircularSnapShot(topLine, height);
            // The inspection service mock below hands this buffer out as its ResultMaskRingBuffer.
            var resultMaskRing = Keep(new ExclusiveNativeBuffer("mask", width, height, true, 1));

            var inspection = new Mock<IInspectionSettings>();
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(1);
            inspection.Setup(i => i.SubsamplingVertical).Returns(1);
            inspection.Setup(i => i.UseCoarseInspection).Returns(true);
            inspection.As<ISettings>().Setup(i => i.Types).Returns(new[] { SettingsType.Inspection });
            var defect = new Mock<IDefectInspectionSetting>();
            defect.Setup(d => d.GridX).Returns(grid);
            defect.Setup(d => d.GridY).Returns(grid);
            defect.Setup(d => d.SearchRadius).Returns(1);
            defect.Setup(d => d.DefectsInRadius).Returns(4);
            var roll = new Mock<IRollSettings>();
            // Two images per lane split the 96 lines into image 0 (rows 0..47) and image 1 (rows
            // 48..95), and the spot's rows 56..63 fall in image 1.
            roll.Setup(r => r.ImagesPerLane).Returns(2);
            var lanes = Enumerable.Range(0, 2).Select(i =>
            {
                var lane = new Mock<ILane>();
                lane.Setup(l => l.Index).Returns(i);
                // Lane i spans columns i * 64 to i * 64 + 64, so lane 1 covers columns 64..127 and
                // holds the spot's columns 76..83.
                lane.Setup(l => l.LeftCam).Returns(i * 64);
                lane.Setup(l => l.RightCam).Returns(i * 64 + 64);
                lane.Setup(l => l.WidthCam).Returns(64);
                lane.Setup(l => l.Enabled).Returns(true);
                return lane.Object;
            }).ToArray();
            var referenceInfo = new Mock<TubeContracts.Inspection.ReferenceImage.IReferenceRepeatInfo>();
            referenceInfo.Setup(r => r.CurrentSelection).Returns(reference);
            var repeatSettings = new Mock<IRepeatSettings>();
            repeatSettings.Setup(r => r[SettingsType.Inspection]).Returns((ISettings)inspection.Object);
            repeatSettings.Setup(r => r[SettingsType.DefectInspection]).Returns(defect.As<ISettings>().Object);
            repeatSettings.Setup(r => r[SettingsType.DefectViewSettings]).Returns(new Mock<IDefectViewSettings>().As<ISettings>().Object);
            repeatSettings.Setup(r => r[SettingsType.Roll]).Returns(roll.As<ISettings>().Object);
            repeatSettings.Setup(r => r.Lanes).Returns(lanes);
            repeatSettings.Setup(r => r.ReferenceImageInfo).Returns(referenceInfo.Object);
            var repeat = new Mock<IRegisteredRepeat>();
            repeat.Setup(r => r.RepeatSettings).Returns(repeatSettings.Object);
            repeat.Setup(r => r.Snapshot).Returns(snapshot);
            repeat.Setup(r => r.RepeatIndex).Returns(7);
            var snapshotLanes = new Mock<JalbeNix.ServiceRegistry.ServiceContracts.ISnapshotLaneService>();
            snapshotLanes.Setup(s => s.SnapshotInspectionLanes).Returns(lanes);
            var inspectionService = new Mock<IInspectionServiceExclNB>();
            inspectionService.Setup(s => s.ResultMaskRingBuffer).Returns(resultMaskRing);
            var memory = tsMemory.Instance;
            try
            {
                using (new SettingsIsolation())
                {
                    ServiceExtensions.Settings.Add((ISettings)inspection.Object);
                    services.Add(snapshotLanes, ServiceType.SnapshotLane);
                    services.Add(inspectionService, ServiceType.Inspection);
                    // The singleton is swapped for one whose reference clone is this reference;
                    // the previous instance was saved before the try block and is restored in
                    // finally.
                    tsMemory.Instance = new tsMemory { mReferenceClone = reference };

                    // the references as the reference handling builds them: min/max of the grid
                    // cells widened by the tolerances, then eroded/dilated over the neighbour cells
                    var minTmp = Tuple("minTmp");
                    var maxTmp = Tuple("maxTmp");
                    var buffers = new Buffers
                    {
                        LiveSums = Tuple("liveSums"), LiveAverage = Tuple("liveAvg"),
                        MinReference = Tuple("min"), MaxReference = Tuple("max"),
                        ZoneInfo = new InspectionZonesInfo(repeatSettings.Object, Keep(new ExclusiveNativeBuffer("zones", width, height)))
                    };
                    MinMaxCalculation.CalculateMinMaxOnCurrentBufferChannels(reference, minTmp, maxTmp, grid, grid, 0.1, 0.1, 0.1, true, 0.1, 0.1, 0.1);
                    nqMorph.ErodeRawRGBChannels(minTmp, buffers.MinReference);
                    nqMorph.DilateRawRGBChannels(maxTmp, buffers.MaxReference);

                    var registry = new InspectionRegistry();
                    // The inspection is built on the buffers prepared above, and the registry must
                    // be initialized before Inspect is called.
                    registry.Register(new CoarseInspection.CoarseInspection(buffers, null));
                    registry.Initialize();
                    var result = (InspectionResult)registry.Inspect(repeat.Object);

                    var step = result.InspectionSteps[InspectionDefectType.CoarseInspection];
                    Assert.True(step.IsDefective);
                    var area = Assert.Single(step.GetTypedDefectAreas());
                    Assert.Equal(new Rectangle(64, 48, 64, 48), area.Rect); // lane 1, image 1
                    // Both masks are bit flags: the value 2 sets bit 1, which stands for lane
                    // index 1 and for image 1.
                    Assert.Equal(2u, area.LaneImageMask.LaneMask);
                    Assert.Equal((byte)2, area.LaneImageMask.ImageMask);
                    var mask = result.SubSampledResultMask;
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < width; x++)
                        {
                            // the live average over 3 x 3 cells spreads the spot by up to one cell
                            var near = Rectangle.Inflate(spot, grid, grid);
                            byte pixel = mask.Row(y)[x];
                            // Inside the spot the mask must be 0xFF; within one grid cell (4 px)
                            // around the spot any value passes; everywhere else it must be 0.
                            Assert.True(spot.Contains(x, y) ? pixel == 0xFF : near.Contains(x, y) || pixel == 0, $"result mask at {x}, {y}: {pixel}");
                        }
                }
            }
            finally
            {
                tsMemory.Instance = memory;
                disposables.ForEach(d => d.Dispose());
                services.Dispose();
            }
        }
    }
}
