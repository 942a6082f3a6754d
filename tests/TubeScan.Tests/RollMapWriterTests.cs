/*
 * Tests two parts of roll-map writing. One test calls the roll-map writer through reflection with
 * mocked repeat, settings and inspection-result objects, then reads the written defect directory
 * back through two readers. The other feeds recurring-defect information to WasteOperationControl
 * and follows lane 1 from waiting through waste in to waste out. Both tests swap objects in the
 * shared service or settings registries and restore them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using PerformanceMonitoring;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.ReferenceImage;
using TubeContracts.Structs;
using TubeRecorder;
using TubeRecorder.DefectFile;
using Xunit;

namespace TubeScan.Tests
{
    public unsafe class RollMapWriterTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test-class instance keeps this directory apart from other runs; xUnit
        /// creates one instance per test, and Dispose deletes the directory recursively.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "RollMapWriterTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        private static T Settings<T>(Action<Mock<T>> setup) where T : class
        {
            var mock = new Mock<T>();
            setup(mock);
            return mock.Object;
        }

        /// <summary>
        /// Unlike Settings, this helper adds ISettings to the mock before setup runs, so the object
        /// can be cast to ISettings, which is the type the repeat settings indexer returns.
        /// </summary>
        private static ISettings Setting<T>(Action<Mock<T>> setup) where T : class
        {
            var mock = new Mock<T>();
            mock.As<ISettings>();
            setup(mock);
            return (ISettings)mock.Object;
        }

        [Fact]
        public void DefectiveRepeatInWasteIsWrittenAtItsPositionWithItsWasteMark()
        {
            // Keeps the currently registered defect-file and performance-monitoring services,
            // which may be null, so the finally block can register them again once this test's own
            // services are removed.
            var previous = new List<IService> { ServiceExtensions.Services[ServiceType.DefectFile] as IService, ServiceExtensions.Services[ServiceType.PerformanceMonitoring] as IService };
            var defectFile = new DefectFileService();
            // The object is not kept; the finally block unregisters whatever the registry holds
            // under PerformanceMonitoring.
            new NullPerformanceMonitoringService();
            var reference = new ExclusiveNativeBuffer("reference", 8, 2) { ColumnsInUse = 3, RowsInUse = 2 };
            try
            {
                // Each row holds 8 * 4 = 32 bytes, four per column, and byte x of row y gets 10 *
                // y + x, so row 1 runs 10 to 41 and no value overflows a byte.
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 8 * 4; x++)
                        reference.Row(y)[x] = (byte)(10 * y + x);
                defectFile.Open(dir);

                var repeatSettings = new Mock<IRepeatSettings>();
                repeatSettings.Setup(r => r[SettingsType.Inspection]).Returns(Setting<IInspectionSettings>(m => m.Setup(s => s.UseFineInspection).Returns(true)));
                repeatSettings.Setup(r => r[SettingsType.AutoWaste]).Returns(Setting<IAutoWasteSettings>(m =>
                {
                    m.Setup(s => s.AutoWasteEnabled).Returns(true);
                    m.Setup(s => s.AutoWasteMode).Returns(AutoWasteMode.BothDirections);
                }));
                repeatSettings.Setup(r => r[SettingsType.DefectViewEnhancement]).Returns(Setting<IDefectViewEnhancementSettings>(m => { }));
                repeatSettings.Setup(r => r.Lanes).Returns(new[] { 0, 1 }.Select(i => Settings<ILane>(m => m.Setup(l => l.Index).Returns(i))).ToArray());
                repeatSettings.Setup(r => r.ReferenceImageInfo).Returns(Settings<IReferenceRepeatInfo>(m =>
                {
                    m.Setup(i => i.CurrentSelection).Returns(reference);
                    m.Setup(i => i.ColumnsInUse).Returns(3);
                    // This 0.75 is read back later as the RegQuality of the reference entry.
                    m.Setup(i => i.FineRegistrationPrecision).Returns(0.75);
                }));
                var repeat = Settings<IRegisteredRepeat>(m =>
                {
                    m.Setup(r => r.Line).Returns(5000);
                    m.Setup(r => r.RepeatIndex).Returns(3);
                    m.Setup(r => r.Precision).Returns(1);
                    m.Setup(r => r.XRegistered).Returns(true);
                    m.Setup(r => r.RegistrationInfo).Returns(new sRegistration { RegX = 2, RegY = -1 });
                    m.Setup(r => r.RepeatSettings).Returns(repeatSettings.Object);
                });
                // lane 1 defective (large) and in external waste, lane 0 clean
                var defectiveImages = new DefectMask();
                // Bit 1 of the mask marks lane 1 as defective; bit 0, lane 0, stays clear.
                defectiveImages[0] = 0b10;
                var sizes = new LaneDefectSizeClassification(2);
                sizes.Lanes[1] = LaneDefectSize.Large;
                // The defect area covers lane 1 only (LaneMask 0b10), and its rectangle must come
                // back unchanged from the defect file.
                var area = new DefectAreaHeader(new Rectangle(1, 1, 2, 1), 0, new DefectHeaderV2 { LaneMask = 0b10 });
                var result = Settings<JalbeNix.ServiceRegistry.IInspectionResult>(m =>
                {
                    m.Setup(r => r.DefectType).Returns(InspectionDefectType.Lane);
                    m.Setup(r => r.BlobData).Returns(Settings<IDefectStreamInfo>(b => b.Setup(d => d.DefectiveImages).Returns(defectiveImages)));
                    m.Setup(r => r.Features).Returns(Settings<IFeatureInspectionResults>(f => f.Setup(x => x.DefectAreas).Returns(new[] { area })));
                    m.Setup(r => r.DefectSizes).Returns(sizes);
                    m.Setup(r => r.DefectMatrix).Returns(new NullLaneImageDefectMatrix());
                    // Waste states are indexed by lane: lane 0 has none, and lane 1 is external
                    // waste that has come in.
                    m.Setup(r => r.WasteStates).Returns(new[] { WasteState.None, WasteState.IsExternal | WasteState.WasteIn });
                });

                // The writer is found by name in DefectFileService's assembly.
                // Activator.CreateInstance with true also accepts a non-public parameterless
                // constructor.
                var writerType = typeof(DefectFileService).Assembly.GetType("TubeScan.RollMapWriting.RollMapWriter");
                writerType.GetMethod("AppendRollMap").Invoke(Activator.CreateInstance(writerType, true), new object[] { repeat, result, 0 });

                // The writer marked lane 1 as waste for repeat 3 in the registered defect-file
                // service, which proves it used the instance created above.
                Assert.Equal(0b10u, defectFile.GetWasteMask(3));
                // The service is closed so the directory can be read back; ReadDefectsData then
                // gives per-lane defect and waste lists.
                defectFile.Close();

                var rollMap = DefectFileService.ReadDefectsData(dir);
                Assert.Empty(rollMap.Defects[0]);
                var defect = Assert.Single(rollMap.Defects[1]);
                Assert.Equal(3, defect.DefectPosition);
                Assert.Equal(InspectionDefectType.Lane, defect.DefectType);
                // Waste is recorded for repeat 3 only; repeat 2 returns null.
                Assert.NotNull(rollMap.LaneWaste[1].IsWaste(3));
                Assert.Null(rollMap.LaneWaste[1].IsWaste(2));
                Assert.Empty(rollMap.LaneWaste[0]);

                // Reads the raw file in order: first the reference image entry, then the single
                // repeat entry, and then nothing (the last ReadHeadersAndNext returns false).
                using (var file = new nqDefectFile(dir, DefectFileService.DefectFileName))
                using (var image = new ExclusiveNativeBuffer("image", 8, 2))
                {
                    Assert.True(file.ReadHeadersAndNext());
                    Assert.True(file.CurrentEntry.IsReference);
                    Assert.Equal(0.75, file.CurrentEntry.RegQuality);
                    file.CurrentEntry.AsReferenceImageToBuffer(image);
                    // Only the 3 columns and 2 rows in use are restored.
                    Assert.Equal(new Size(3, 2), new Size(image.ColumnsInUse, image.RowsInUse));
                    // With four bytes per column, the 3 columns of row 1 are the 12 bytes 10 to 21
                    // written above.
                    Assert.Equal(Enumerable.Range(10, 12).Select(v => (byte)v).ToArray(), Enumerable.Range(0, 12).Select(x => image.Row(1)[x]).ToArray());

                    Assert.True(file.ReadHeadersAndNext());
                    var entry = file.CurrentEntry;
                    Assert.Equal(3ul, entry.CurrentRepeatNumber);
                    Assert.Equal(5000ul, entry.CurrentEntryNumber);
                    // precision 1, Y not registered: +4
                    Assert.Equal(5.0, entry.RegQuality);
                    Assert.Equal(2, entry.RegX);
                    Assert.Equal(area.Rect, Assert.Single(entry.DefectAreas).Rect);
                    Assert.False(file.ReadHeadersAndNext());
                }
            }
            finally
            {
                // Cleanup runs even after a failed assertion: it releases the buffer, removes this
                // test's services, and re-registers the non-null ones saved at the start.
                defectFile.Close();
                reference.Dispose();
                ServiceExtensions.Services.Unregister(defectFile);
                ServiceExtensions.Services.Unregister(ServiceExtensions.Services[ServiceType.PerformanceMonitoring] as IService);
                previous.ForEach(s => { if (s != null) ServiceExtensions.Register(s); });
            }
        }

        [Fact]
        public void AutoWasteStartsAfterTheActivationCountComesInAndEndsOnTheFirstCleanRepeat()
        {
            using (new SettingsIsolation())
            {
                // With ActivationCount 2, the first defective repeat changes nothing and the
                // second starts the waste.
                ServiceExtensions.Settings.Add(new JalbeNix.RollMap.Settings.AutoWasteSettings { AutoWasteMode = AutoWasteMode.BothDirections, ActivationCount = 2 });
                var lanes = new[] { 0, 1 }.Select(i => Settings<ILane>(m => m.Setup(l => l.Index).Returns(i))).ToArray();
                var control = new WasteOperationControl();
                var defect = new RecurringDefectsInfo { RepeatHasDefect = true, DefectiveLanes = 0b10u };
                // Takes a fresh snapshot on every call and returns the state of lane 1, the only
                // lane set in DefectiveLanes 0b10.
                WasteState Lane1() => control.GetWasteStateSnapshot(lanes)[1];
                // what the fast modes ask: the waste information is out, the waste not yet in
                bool Waiting() => (Lane1() & (WasteState.InformationSent | WasteState.WasteIn)) == WasteState.InformationSent;

                // First defective repeat: still below the activation count of 2, so no lane is in
                // the waste mask.
                control.ProcessStates(defect, lanes);
                Assert.Equal(0u, control.WasteMask);

                // Second repeat: lane 1 enters the mask and is waiting with its information sent,
                // while lane 0 stays None.
                control.ProcessStates(defect, lanes);
                Assert.True(Waiting());
                Assert.Equal(0b10u, control.WasteMask);
                Assert.Equal(WasteState.None, control.GetWasteStateSnapshot(lanes)[0]);

                // Third repeat: the waste has come in and is marked external, so lane 1 is no
                // longer waiting.
                control.ProcessStates(defect, lanes);
                Assert.False(Waiting());
                Assert.True(Lane1().HasFlag(WasteState.WasteIn | WasteState.IsExternal));

                // The first repeat without a defect ends the waste at once, returns WasteOut and
                // clears the mask.
                Assert.Equal(WasteState.WasteOut, control.ProcessStates(new RecurringDefectsInfo(), lanes));
                Assert.Equal(0u, control.WasteMask);
            }
        }
    }
}
