/*
 * Drives the repeat pipeline end to end with real registration, reference-handling and inspection
 * objects. A synthetic print is written into the striped ring buffer, and the first repeat becomes
 * the reference. A second repeat, shifted sideways and carrying a black spot, must register with
 * the expected offset and give a result mask marked only around the spot. Mocks and real services
 * go into the global registry, and global singletons are swapped, then restored in a finally
 * block. A second test builds an InspectionService without its constructor and checks that
 * settings changes resize its result-mask buffers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Brilato.Core;
using Brilato.Core.Services;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using PerformanceMonitoring;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Inspection;
using TubeContracts.Inspection.RollCounter;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// Unsafe because Process writes ring-buffer pixels through raw uint pointers.
    /// </summary>
    public unsafe class RepeatPipelineTests
    {
        [WpfFact]
        public void RepeatWithAPaintedSpotIsRegisteredAgainstTheReferenceAndHasADefectAtTheSpotOnly()
        {
            // A 128 px web with 96-row repeats, a defect grid of 4 px, and a sideways shift of 3
            // px for the second repeat.
            const int width = 128, repeat = 96, grid = 4, shiftX = 3;
            var services = new List<IService>();
            var registered = new List<IService>();
            void Add<T>(Mock<T> mock, ServiceType type) where T : class
            {
                mock.As<IService>().Setup(m => m.ServiceType).Returns(type);
                Keep(type, (IService)mock.Object);
            }
            // Registers a service and records the service it replaces only once, so the finally
            // block can restore it; each service registered here also goes into registered to be
            // unregistered.
            void Keep(ServiceType type, IService service)
            {
                if (ServiceExtensions.Services[type] is IService previous && !services.Contains(previous))
                    services.Add(previous);
                registered.Add(service);
                ServiceExtensions.Register(service);
            }
            // the settings of the repeats: each is its own snapshot
            var settings = new Dictionary<SettingsType, ISettings>();
            // Builds a settings mock for one or more types and files it in the dictionary under
            // each of them; a later call for the same type replaces the entry.
            Mock<T> Setting<T>(params SettingsType[] types) where T : class
            {
                // Members that are not set up and return mockable types yield further mocks
                // instead of null.
                var mock = new Mock<T> { DefaultValue = DefaultValue.Mock };
                mock.As<ISettings>().Setup(s => s.Types).Returns(types);
                // Clone hands back the mock itself, so any copy of the settings keeps the setups
                // made here.
                mock.As<ICloneable>().Setup(c => c.Clone()).Returns(mock.Object);
                foreach (var type in types)
                    settings[type] = (ISettings)mock.Object;
                return mock;
            }
            var registration = Setting<IRegistrationSettings>(SettingsType.Registration);
            registration.Setup(r => r.CoarseRegistrationEnabled).Returns(true);
            registration.Setup(r => r.HistogramLeft).Returns(32);
            registration.Setup(r => r.HistogramWidth).Returns(64);
            registration.Setup(r => r.HistoYRegStop).Returns(repeat);
            registration.Setup(r => r.WebMovementXMax).Returns(10);
            registration.Setup(r => r.WebMovementXStop).Returns(20);
            registration.Setup(r => r.XTQCapacity).Returns(5);
            registration.Setup(r => r.XTQSwitchCount).Returns(1);
            registration.Setup(r => r.XTQMedianAcceptableTolerance).Returns(40);
            registration.Setup(r => r.RegistrationSampleZoneX).Returns(32);
            registration.Setup(r => r.RegistrationSampleZoneY).Returns(16);
            registration.Setup(r => r.RegistrationFineTuningWindowSizeWidth).Returns(64);
            registration.Setup(r => r.RegistrationFineTuningWindowSizeHeight).Returns(64);
            registration.Setup(r => r.EnableRegistrationFineTuning).Returns(true);
            var acquisition = Setting<IImageAcquisitionSettings>(SettingsType.ImageAcquisition);
            // Repeat height and live snapshot height are both 96 lines.
            acquisition.Setup(a => a.CameraRepeatHeightCorrected_lines).Returns(repeat);
            acquisition.Setup(a => a.LiveSnapshotHeight).Returns(repeat);
            var inspection = Setting<IInspectionSettings>(SettingsType.Inspection);
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(1);
            inspection.Setup(i => i.SubsamplingVertical).Returns(1);
            inspection.Setup(i => i.UseCoarseInspection).Returns(true);
            inspection.Setup(i => i.RepeatsInReferenceImage).Returns(2);
            // A ring of 1024 lines; the result-mask ring injected below has the same row count at
            // subsampling 1.
            inspection.Setup(i => i.StripedBitmapRingBufferLines).Returns(1024);
            var defect = Setting<IDefectInspectionSetting>(SettingsType.DefectInspection);
            // A grid of 4 px both ways; the mask check below allows stray marks within this
            // distance of the spot.
            defect.Setup(d => d.GridX).Returns(grid);
            defect.Setup(d => d.GridY).Returns(grid);
            defect.Setup(d => d.SearchRadius).Returns(1);
            defect.Setup(d => d.DefectsInRadius).Returns(4);
            var light = Setting<ILightInspectionSetting>(SettingsType.Light_Inspection);
            light.Setup(l => l.LightToleranceRed).Returns(0.1);
            light.Setup(l => l.LightToleranceGreen).Returns(0.1);
            light.Setup(l => l.LightToleranceBlue).Returns(0.1);
            var color = Setting<IColorInspectionSetting>(SettingsType.Color_Inspection);
            color.Setup(c => c.ColorToleranceRed).Returns(0.1);
            color.Setup(c => c.ColorToleranceGreen).Returns(0.1);
            color.Setup(c => c.ColorToleranceBlue).Returns(0.1);
            var roll = Setting<IRollSettings>(SettingsType.Roll);
            // Two images per lane and a maximum repeat height of twice the repeat, 192 lines.
            roll.Setup(r => r.ImagesPerLane).Returns(2);
            roll.Setup(r => r.MaxCameraRepeatHeight_lines).Returns(2 * repeat);
            Setting<IHardwareSettings>(SettingsType.Hardware);
            // A real AveragingSettings object rather than a mock.
            settings[SettingsType.Averaging] = new AveragingSettings();
            Setting<Brilato.Core.IWebViewingSettings>(SettingsType.WebViewing);
            Setting<IScanModeInspectionSetting>(SettingsType.ScanMode).Setup(s => s.StripeWidthTotalNumberOfUsedPixels).Returns(width);
            Setting<IZoneProcessingAutoMatrixDetectionSystemSettings>(SettingsType.AutoMatrixDetectionSystem_1);
            Setting<IAutoWasteSettings>(SettingsType.AutoWaste);
            Setting<IDistanceMonitoringSettings>(SettingsType.DistanceMonitoringSettings);
            Setting<IIOControlSettings>(SettingsType.IOControlSettings);
            Setting<IPlacementSettings>(SettingsType.PlacementSettings);
            Setting<IDefectViewSettings>(SettingsType.DefectViewSettings);
            Setting<IRollMapSettings>(SettingsType.RollMap);
            Setting<ITextInspectionSettings>(SettingsType.TextInspection);
            Setting<TubeContracts.Configuration.Inspection.ITextureInspectionSettings>(SettingsType.TextureInspection);
            var settingsService = new Mock<ISettingsService>();
            // The settings service answers by type from the dictionary, and gives null for a type
            // that has no mock.
            settingsService.Setup(s => s[It.IsAny<SettingsType>()]).Returns((SettingsType t) => settings.TryGetValue(t, out var s) ? s : null);

            // two lanes of 64 px, two images of 48 rows in each
            var lanes = Enumerable.Range(0, 2).Select(i =>
            {
                var lane = new Mock<IWebLane>();
                lane.Setup(l => l.Index).Returns(i);
                // Lane i spans camera pixels i * 64 to i * 64 + 64, so lane 0 is 0 to 64 and lane
                // 1 is 64 to 128.
                lane.Setup(l => l.LeftCam).Returns(i * 64);
                lane.Setup(l => l.RightCam).Returns(i * 64 + 64);
                lane.Setup(l => l.WidthCam).Returns(64);
                lane.Setup(l => l.Enabled).Returns(true);
                return lane.Object;
            }).ToArray();
            var laneService = new Mock<ILaneService>();
            laneService.Setup(l => l.GetWebLanes()).Returns(lanes);
            laneService.Setup(l => l.GetInspectionLanes()).Returns(lanes);
            var statistics = new Mock<IStatisticsService>();
            statistics.Setup(s => s.AverageMachineSpeed_m_per_sec).Returns(1);
            var cameraInfo = new Mock<ICameraInfoService>();
            cameraInfo.Setup(c => c.LastMachineStop).Returns(new CameraStripeInfo(-1, 0, 0));
            var pharma = new Mock<IPharmaService>();
            // Every lane may be inspected.
            pharma.Setup(p => p.CanInspect(It.IsAny<int>())).Returns(true);

            // the print: grey with a random grain (registrable, no pixel darker than 108); the
            // second repeat lies shiftX px to the right, with a black spot of 8 x 8 px in lane 1,
            // image 1 (in the reference's coordinates, as the result mask holds them)
            var random = new Random(17);
            // One repeat of print, generated once from a fixed seed and reused for every repeat
            // written, so runs are repeatable.
            var grain = new uint[repeat, width];
            for (int y = 0; y < repeat; y++)
                for (int x = 0; x < width; x++)
                    grain[y, x] = 0xFF000000 | (uint)(108 + random.Next(41)) * 0x010101u;
            uint Print(int x, int y) => grain[y, x];
            // The spot covers x 76 to 83 and y 56 to 63: inside lane 1 (64 to 128) and inside the
            // second 48-row image (rows 48 to 95).
            var spot = new Rectangle(76, 56, 8, 8);
            var rollDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RepeatPipelineTests");
            // The singletons replaced below are saved here and put back in the finally block.
            var memory = tsMemory.Instance;
            ExclusiveNativeBuffer resultMasks = null;
            var production = tsProductionData.Instance;
            var traversingProduction = tsTCProductionData.Instance;
            try
            {
                using (new SettingsIsolation())
                {
                    // Every settings mock except the registration mock goes into the global
                    // settings registry; Distinct keeps an object filed under several types from
                    // being added twice.
                    foreach (var s in settings.Values.Distinct().Where(s => s != settings[SettingsType.Registration]))
                        ServiceExtensions.Settings.Add(s);
                    // In its place the registry gets a concrete RegistrationSettings carrying the
                    // mock's sample-zone height and fine-tuning window height; the settings
                    // service still returns the mock.
                    ServiceExtensions.Settings.Add(new Brilato.Core.SystemSettings.RegistrationSettings { RegistrationSampleZoneY = 16, RegistrationFineTuningWindowSizeHeight = 64 });
                    Add(settingsService, ServiceType.SettingsService);
                    Add(new Mock<IPerformanceMonitoringService> { DefaultValue = DefaultValue.Mock }, ServiceType.PerformanceMonitoring);
                    Add(new Mock<IWasteRemovalDetection>(), ServiceType.WasteRemoval);
                    Add(new Mock<TubeContracts.IO.IStorageService> { DefaultValue = DefaultValue.Mock }, ServiceType.Storage);
                    Add(statistics, ServiceType.Statistics);
                    Add(cameraInfo, ServiceType.CameraInfo);
                    Add(pharma, ServiceType.PharmaService);
                    Add(new Mock<IRollCounterWriteService>(), ServiceType.RollCounter);
                    Add(new Mock<IStatusMessageService>(), ServiceType.StatusMessage);
                    Add(new Mock<Brilato.Licensing.ILicenseService>(), ServiceType.LicenseService);
                    Add(new Mock<JalbeNix.Signaling.Interface.ISignalQueue> { DefaultValue = DefaultValue.Mock }, ServiceType.SignalQueue);
                    Add(new Mock<IDistortionService>(), ServiceType.Distortion);
                    Add(laneService, ServiceType.Lane);
                    var snapshotLanes = new JalbeNix.Lanes.SnapshotLaneService();
                    Keep(ServiceType.SnapshotLane, snapshotLanes);
                    snapshotLanes.Initialize();
                    var inspectionService = new InspectionService();
                    Keep(ServiceType.Inspection, inspectionService);
                    // the result-mask ring as Initialize allocates it (Initialize waits for every concrete
                    // inspection settings object its min/max invalidation watches)
                    resultMasks = new ExclusiveNativeBuffer("m_ResultMaskRingBuffer", width, 1024, true);
                    // Stored into the private field by reflection. 128 px by 1024 rows matches the
                    // web width and the ring length at subsampling 1.
                    typeof(InspectionService).GetField("m_ResultMaskRingBuffer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .SetValue(inspectionService, resultMasks);
                    var referenceImages = new ReferenceImageService();
                    Keep(ServiceType.ReferenceImage, referenceImages);
                    var defectFile = new TubeRecorder.DefectFileService();
                    Keep(ServiceType.DefectFile, defectFile);
                    // Opens the defect file in the temporary roll directory; the finally block
                    // closes it.
                    defectFile.Open(rollDirectory);
                    // RepeatSettings keeps the first settings logger it finds (one per program); this test brings its own
                    typeof(RepeatSettings).GetField("s_SettingsLoggerService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
                    // With the static logger field just cleared, this logger is the one
                    // RepeatSettings finds next.
                    var logger = new SettingsLogger();
                    Keep(ServiceType.SettingsLogger, logger);
                    logger.Initialize();
                    // A new tsMemory sized to the test's width and repeat height; Process takes
                    // its striped ring buffer from it.
                    tsMemory.Instance = new tsMemory(width, repeat, 1, width, repeat, 1, 0, 1, 1);
                    tsProductionData.Instance = new tsProductionData();
                    tsTCProductionData.Instance = new tsTCProductionData(tsProductionData.Instance);

                    // Whatever is registered for these three types is kept for restoring.
                    foreach (var type in new[] { ServiceType.DeltaE, ServiceType.Barcode, ServiceType.NumberRecognition })
                        if (ServiceExtensions.Services[type] is IService previous && !services.Contains(previous))
                            services.Add(previous);
                    // These three are created but not passed to Register here; being in registered
                    // makes the finally block unregister them.
                    registered.Add(new JalbeNix.DeltaE.DeltaEService());
                    registered.Add(new BarcodeService());
                    registered.Add(new JalbeNix.NumberRecognition.NumberRecognitionService());

                    // the pipeline as the main window joins it
                    var registrationXY = new RepeatRegistration();
                    var features = new Inspection.FeatureControl(null);
                    var averaging = AveragingMinMaxCreator.Instance;
                    var repeatInspection = new RepeatInspection(registrationXY, features, averaging,
                        Brilato.Core.TextInspection.TextInspectionControl.Instance, Brilato.Core.TextureInspection.TextureInspectionControl.Instance);
                    // Reference handling shares the registration, inspection, averaging and
                    // feature objects with repeatInspection.
                    var referenceHandling = new RepeatReferenceHandling(registrationXY, repeatInspection, averaging, features);
                    var blobFilter = new TubeSpeedAlgorithms.nqBlobFilter();

                    // Runs one repeat through the pipeline: it writes the print into the ring at
                    // line, registers the repeat and passes it through reference handling. It then
                    // inspects the registered repeat.
                    JalbeNix.ServiceRegistry.IInspectionResult Process(int index, long line)
                    {
                        var ring = tsMemory.Instance.StripedBitmapRingBuffer;
                        // Two repeats of rows are written from line on, and y % repeat repeats the
                        // print every 96 rows. For repeat 2, ring column x shows print column x -
                        // 3, wrapped into 0 to 127 by adding width before the modulo. It is black
                        // where x - 3 falls in the spot, which covers ring columns 79 to 86.
                        for (int y = 0; y < 2 * repeat; y++)
                            for (int x = 0; x < width; x++)
                                ((uint*)ring.Row(line + y))[x] = index == 2 && spot.Contains(x - shiftX, y) ? 0xFF000000 : Print(((index == 2 ? x - shiftX : x) + width) % width, y % repeat);
                        // The lanes fall back to the test's lanes until reference handling
                        // supplies its min/max image lanes.
                        var repeatSettings = new RepeatSettings { InspectionEnabled = true, ReferenceImageInfo = referenceImages.ReferenceImageInfo,
                            Lanes = referenceHandling.MinMaxImageLanes ?? lanes, WebLanes = referenceHandling.MinMaxImagesWebLanes ?? lanes };
                        // A snapshot of one repeat, 96 rows, starting at line.
                        var snapshot = ring.CreateCircularSnapShot(line, repeat);
                        // Registration and reference handling take this by ref, and the value they
                        // leave becomes the registered repeat's Line.
                        long processedLines = line;
                        registrationXY.RegisterRepeat(ref processedLines, index, snapshot, repeatSettings, out bool flashOff, out bool processible, out bool viewable);
                        // processible comes from registration and is passed by ref here, so
                        // reference handling can change it before it becomes IsProcessible.
                        referenceHandling.HandleReference(index, ref processedLines, snapshot, repeatSettings, ref processible, out var newReference, new StripeInfo[0]);
                        var registeredRepeat = new SnapshotRegisteredRepeat
                        {
                            RepeatIndex = index, Line = processedLines, IsProcessible = processible, IsViewable = viewable,
                            RegistrationInfo = registrationXY.Registration, Precision = registrationXY.CurrentFineRegistrationPrecision,
                            Snapshot = snapshot, RepeatSettings = repeatSettings, StripeInfos = new StripeInfo[0], FlashOffLine = long.MaxValue
                        };
                        return repeatInspection.InspectRepeat(registeredRepeat, blobFilter);
                    }

                    referenceImages.TakeNewReference = true;
                    var first = Process(1, 0);
                    Assert.False(referenceImages.ReferenceImageInfo.IsEmpty);
                    Assert.True(first.Inspected);
                    Assert.False(((InspectionResult)first).IsDefective);

                    var second = (InspectionResult)Process(2, repeat);
                    // Registration must find the 3 px sideways shift and no vertical shift.
                    Assert.Equal(shiftX, registrationXY.Registration.RegX);
                    Assert.Equal(0, registrationXY.Registration.RegY);
                    Assert.True(second.IsDefective);
                    // At subsampling 1 the mask has the reference's full 128 x 96 size, so its
                    // coordinates match those of the spot.
                    var mask = second.SubSampledResultMask;
                    // The spot grown by one grid step on each side: x 72 to 91, y 52 to 75.
                    var near = Rectangle.Inflate(spot, grid, grid);
                    for (int y = 0; y < repeat; y++)
                        for (int x = 0; x < width; x++)
                        {
                            byte pixel = mask.Row(y)[x];
                            // Spot pixels must be 255, pixels near the spot may hold any value,
                            // and all other pixels must be 0; the message names the failing pixel.
                            Assert.True(spot.Contains(x, y) ? pixel == 0xFF : near.Contains(x, y) || pixel == 0, $"result mask at {x}, {y}: {pixel}");
                        }
                }
            }
            finally
            {
                (ServiceExtensions.Services[ServiceType.DefectFile] as TubeRecorder.DefectFileService)?.Close();
                // The directory is deleted after the defect file has been closed above.
                if (System.IO.Directory.Exists(rollDirectory))
                    System.IO.Directory.Delete(rollDirectory, true);
                // Put back the saved singletons and free the injected ring.
                tsMemory.Instance = memory;
                resultMasks?.Dispose();
                tsProductionData.Instance = production;
                tsTCProductionData.Instance = traversingProduction;
                // Unregister the test's services first, then put back the services they replaced.
                registered.ForEach(s => s.Unregister());
                services.ForEach(ServiceExtensions.Register);
            }
        }

        /// <summary>
        /// A ring-buffer length or subsampling change rebuilds the result masks at the subsampled
        /// size (as Initialize makes them) and the upsampled ring at the full size.
        /// </summary>
        [Fact]
        public void TheResultMasksFollowRingBufferLinesAndSubsamplingChanges()
        {
            var fields = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var inspection = new Mock<IInspectionSettings>();
            int subsampling = 2;
            inspection.Setup(i => i.SubsamplingIsEnabled).Returns(true);
            // The setups read the local subsampling on each call, so changing it later changes
            // what the settings report.
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(() => subsampling);
            inspection.Setup(i => i.SubsamplingVertical).Returns(() => subsampling);
            inspection.Setup(i => i.StripedBitmapRingBufferLines).Returns(512);
            // Created without running a constructor, so nothing is initialized or registered;
            // every field the resize code reads is set by reflection.
            var service = (InspectionService)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(InspectionService));
            typeof(InspectionService).GetField("m_InspectionSettings", fields).SetValue(service, inspection.Object);
            typeof(InspectionService).GetField("m_Width", fields).SetValue(service, 64);
            typeof(InspectionService).GetField("m_Height", fields).SetValue(service, 32);
            // The service holds 256 buffer lines while the settings report 512, so the first
            // change sees a new length.
            typeof(InspectionService).GetField("m_BufferLines", fields).SetValue(service, 256L);
            // as Initialize made them for 256 lines
            typeof(InspectionService).GetField("m_ResultMask", fields).SetValue(service, new ExclusiveNativeBuffer("m_ResultMask", 32, 16, false));
            // At subsampling 2: mask 32 x 16 from 64 x 32, result-mask ring 32 x 128 from 256
            // lines, upsampled ring 64 x 256 at full size.
            typeof(InspectionService).GetField("m_ResultMaskRingBuffer", fields).SetValue(service, new ExclusiveNativeBuffer("m_ResultMaskRingBuffer", 32, 128, true));
            typeof(InspectionService).GetField("m_UpsampledResultMaskRingBuffer", fields).SetValue(service, new ExclusiveNativeBuffer("m_UpsampledResultMaskRingBuffer", 64, 256, true));
            // The private settings-change handler is called directly, with the settings object as
            // sender.
            var changed = typeof(InspectionService).GetMethod("OnInspectionSettingsChanged", fields);
            // Every buffer seen is gathered here so the finally block can dispose each one.
            var buffers = new List<ExclusiveNativeBuffer> { service.ResultMask, service.ResultMaskRingBuffer, service.UpsampledResultMaskRingBuffer };
            (int, int, int, int, int, int) Sizes(string property)
            {
                // Raises a change of the named property and returns the six buffer dimensions
                // afterwards.
                changed.Invoke(service, new object[] { inspection.Object, new System.ComponentModel.PropertyChangedEventArgs(property) });
                buffers.AddRange(new[] { service.ResultMask, service.ResultMaskRingBuffer, service.UpsampledResultMaskRingBuffer });
                return (service.ResultMask.Width, service.ResultMask.Height, service.ResultMaskRingBuffer.Width, service.ResultMaskRingBuffer.Height,
                    service.UpsampledResultMaskRingBuffer.Width, service.UpsampledResultMaskRingBuffer.Height);
            }
            try
            {
                // 512 lines at subsampling 2: the result-mask ring becomes 32 x 256 and the
                // upsampled ring 64 x 512, while the mask stays 32 x 16.
                Assert.Equal((32, 16, 32, 256, 64, 512), Sizes(nameof(IInspectionSettings.StripedBitmapRingBufferLines)));
                subsampling = 4;
                // Subsampling 4 shrinks the mask to 16 x 8 and the result-mask ring to 16 x 128
                // (512 / 4); the upsampled ring stays 64 x 512.
                Assert.Equal((16, 8, 16, 128, 64, 512), Sizes(nameof(IInspectionSettings.SubsamplingHorizontal)));
            }
            finally
            {
                // Distinct because a buffer that was not replaced appears in the list more than
                // once.
                buffers.Distinct().ToList().ForEach(b => b.Dispose());
            }
        }
    }
}
