/*
 * Checks two parts of repeat registration against mocked services. The first test paints one
 * random repeat into a reference buffer, and the same repeat moved 5 columns right and 7 rows down
 * into a ring buffer. It registers the settings and services the registration reads, runs one
 * RegisterRepeat, and expects the shift back as the registration offset. SettingsIsolation and
 * then RegisteredServices give the process-wide registry back afterwards. The second test checks
 * that Probe on the web movement queue answers as the following Push does.
 */
using System;
using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using Moq;
using Native;
using PerformanceMonitoring;
using TubeContracts.Configuration;
using TubeContracts.Inspection.ReferenceImage;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// Marked unsafe because Paint writes pixels through a uint pointer into buffer rows.
    /// </summary>
    public unsafe class RegistrationTests
    {
        [Fact]
        public void RepeatShiftedAgainstItsReferenceIsRegisteredBackToTheShift()
        {
            const int repeat = 128, width = 256, shiftX = 5, shiftY = 7;
            var services = new RegisteredServices();
            // the per-repeat settings: each is its own snapshot
            var settings = new Dictionary<SettingsType, ISettings>();
            // Mocks one settings type that reports the given SettingsTypes and answers Clone with
            // the same object, so a per-repeat copy still sees every Setup made on the mock after
            // this call. The mock is filed in the dictionary under each of its types.
            Mock<T> Setting<T>(params SettingsType[] types) where T : class
            {
                var mock = new Mock<T>();
                mock.As<ISettings>().Setup(s => s.Types).Returns(types);
                mock.As<ICloneable>().Setup(c => c.Clone()).Returns(mock.Object);
                foreach (var type in types)
                    settings[type] = (ISettings)mock.Object;
                return mock;
            }
            var registration = Setting<IRegistrationSettings>(SettingsType.Registration);
            registration.Setup(r => r.CoarseRegistrationEnabled).Returns(true);
            registration.Setup(r => r.HistogramLeft).Returns(96);
            registration.Setup(r => r.HistogramWidth).Returns(64);
            registration.Setup(r => r.HistoYRegStop).Returns(repeat);
            registration.Setup(r => r.WebMovementXMax).Returns(10);
            registration.Setup(r => r.WebMovementXStop).Returns(20);
            registration.Setup(r => r.XTQCapacity).Returns(5);
            registration.Setup(r => r.XTQSwitchCount).Returns(1);
            registration.Setup(r => r.XTQMedianAcceptableTolerance).Returns(40);
            registration.Setup(r => r.RegistrationSampleZoneX).Returns(96);
            registration.Setup(r => r.RegistrationSampleZoneY).Returns(32);
            registration.Setup(r => r.RegistrationFineTuningWindowSizeWidth).Returns(64);
            registration.Setup(r => r.RegistrationFineTuningWindowSizeHeight).Returns(64);
            registration.Setup(r => r.EnableRegistrationFineTuning).Returns(true);
            Setting<IImageAcquisitionSettings>(SettingsType.ImageAcquisition).Setup(a => a.CameraRepeatHeightCorrected_lines).Returns(repeat);
            Setting<IInspectionSettings>(SettingsType.Inspection);
            Setting<IRollSettings>(SettingsType.Roll).Setup(r => r.MaxCameraRepeatHeight_lines).Returns(2 * repeat);
            Setting<TubeContracts.Hardware.IHardwareSettings>(SettingsType.Hardware);
            var settingsService = new Mock<ISettingsService>();
            // Hands out the mock filed for a type, and null for any type not set up above.
            settingsService.Setup(s => s[It.IsAny<SettingsType>()]).Returns((SettingsType t) => settings.TryGetValue(t, out var s) ? s : null);
            // DefaultValue.Mock makes members without a Setup return further mocks instead of
            // null, so calls into the performance service go through.
            var performance = new Mock<IPerformanceMonitoringService> { DefaultValue = DefaultValue.Mock };
            var waste = new Mock<IWasteRemovalDetection>();

            // print of one repeat height, repeated down the web; the live repeat lies shiftX to the
            // right and shiftY lower than in the reference
            var random = new Random(17);
            // The fixed seed gives the same print on every run, so the match the registration
            // finds does not vary.
            var print = new byte[repeat, width];
            for (int y = 0; y < repeat; y++)
                for (int x = 0; x < width; x++)
                    print[y, x] = (byte)random.Next(256);
            // Fills the first rows so that row y, column x shows print[(y - dy) mod repeat, (x -
            // dx) mod width]. Adding the modulus before the second % keeps negative indices in
            // range: with dy = 7, row 0 takes print row ((0 - 7) % 128 + 128) % 128 = 121, so
            // print row 0 lands on row 7. Multiplying by 0x010101u repeats the byte in the three
            // low bytes of the 32-bit pixel.
            void Paint(ExclusiveNativeBuffer buffer, int rows, int dx, int dy)
            {
                for (int y = 0; y < rows; y++)
                    for (int x = 0; x < width; x++)
                        ((uint*)buffer.Row(y))[x] = print[((y - dy) % repeat + repeat) % repeat, ((x - dx) % width + width) % width] * 0x010101u;
            }
            using (var reference = new ExclusiveNativeBuffer("reference", width, 2 * repeat) { ColumnsInUse = width, RowsInUse = 2 * repeat })
            using (var ring = new ExclusiveNativeBuffer("ring", width, 1024, true))
            {
                Paint(reference, 2 * repeat, 0, 0);
                Paint(ring, 1024, shiftX, shiftY);
                var referenceInfo = new Mock<IReferenceRepeatInfo>();
                referenceInfo.Setup(r => r.Master).Returns(reference);
                // The reference repeat counts 128 rows, although Master holds 256 painted rows.
                referenceInfo.Setup(r => r.RowsInUse).Returns(repeat);
                try
                {
                    using (new SettingsIsolation())
                    {
                        // A concrete registration settings object with the same sample zone height
                        // (32) and fine-tuning window height (64) as the mock. It lives only
                        // inside the isolation, which removes it again on dispose.
                        ServiceExtensions.Settings.Add(new Brilato.Core.SystemSettings.RegistrationSettings { RegistrationSampleZoneY = 32, RegistrationFineTuningWindowSizeHeight = 64 });
                        ServiceExtensions.Settings.Add(settings[SettingsType.Roll]);
                        ServiceExtensions.Settings.Add(settings[SettingsType.Hardware]);
                        services.Add(settingsService, ServiceType.SettingsService);
                        services.Add(performance, ServiceType.PerformanceMonitoring);
                        services.Add(waste, ServiceType.WasteRemoval);
                        services.Add(new Mock<IReferenceImageProvider>(), ServiceType.ReferenceImage);
                        services.Add(new Mock<TubeContracts.IO.IStorageService>(), ServiceType.Storage);
                        // RepeatSettings keeps the first settings logger it finds (one per program); this test brings its own
                        typeof(RepeatSettings).GetField("s_SettingsLoggerService", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
                        // Create records the logger registered before; the SettingsLogger
                        // registers itself while it is constructed. Disposing services unregisters
                        // it and registers the former one again.
                        var logger = services.Create(ServiceType.SettingsLogger, () => new SettingsLogger());
                        logger.Initialize();

                        var registrationXY = new RepeatRegistration { UpdateRegistrationPosition = true };
                        var snapshot = ring.CreateCircularSnapShot(0, 2 * repeat);
                        long processedLines = 1000;
                        // processedLines starts at 1000 and is passed by reference so the call can
                        // advance it.
                        registrationXY.RegisterRepeat(ref processedLines, 1, snapshot, new RepeatSettings { ReferenceImageInfo = referenceInfo.Object },
                            out bool flashOff, out bool processThisRepeat, out bool viewThisRepeat);

                        // The offset found is the painted shift, 5 columns and 7 rows.
                        // processedLines grows by the 7 rows, and the snapshot's top line moves to
                        // row 7, where the live repeat starts.
                        Assert.Equal(shiftX, registrationXY.Registration.RegX);
                        Assert.Equal(shiftY, registrationXY.Registration.RegY);
                        Assert.Equal(1000 + shiftY, processedLines);
                        Assert.Equal(shiftY, snapshot.TopLine);
                        Assert.True(registrationXY.CurrentFineRegistrationPrecision > RepeatRegistration.FINE_REGISTRATION_PRECISION_THRESHOLD);
                        Assert.True(processThisRepeat && viewThisRepeat && !flashOff);
                    }
                }
                finally
                {
                    // Runs after the inner using has already restored the settings, and gives the
                    // services back even when an assert throws.
                    services.Dispose();
                }
            }
        }

        /// <summary>
        /// The weighted tolerance queue of the web movement answers Probe as Push takes the item:
        /// outside 90..110 a weight of 80% of the heaviest is refused, and 130 lies beyond 25%
        /// around the start value.
        /// </summary>
        [Fact]
        public void TheWeightedToleranceQueueProbesAsItPushes()
        {
            var queue = new Brilato.Core.nqToleranceWeightedDoubleQueue(5, 100, 90, 110, 0, 10);
            Assert.True(queue.Push(100, 10));

            // Assert.Equal evaluates its arguments left to right, so Probe sees the queue before
            // the Push of the same item changes it.
            foreach (var (value, weight) in new[] { (120.0, 8.0), (130.0, 5.0), (120.0, 5.0) })
                Assert.Equal(queue.Probe(value, weight), queue.Push(value, weight));
        }
    }
}
