using System.Linq;
using Brilato.Core.SystemSettings;
using JalbeNix.Controller;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.NullServices;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.IO;
using JalbeNix.Signaling.Processing;
using JalbeNix.Signaling.Processing.PharmaReverse;
using JalbeNix.Signaling.Queue;
using JalbeNix.Signaling.Settings;
using JalbeNix.Signaling.Signals;
using JalbeNix.Signaling.SystemSettings;
using Moq;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The signal output runs on the process-wide registry, which the start test fills too, so
    /// these tests run alone.
    /// </summary>
    [CollectionDefinition(nameof(SignalingTests), DisableParallelization = true)]
    public class SignalingCollection
    {
    }

    [Collection(nameof(SignalingTests))]
    public class SignalingTests
    {
        private readonly Mock<IPlacementSettings> m_Placement = new Mock<IPlacementSettings>();
        private readonly Mock<IIOControlSettings> m_IOControl = new Mock<IIOControlSettings>();
        private readonly IOControlService m_Board;
        private readonly SignalQueue m_Queue;
        private readonly SignalOutputContext m_Output;

        /// <summary>
        /// Repeats of 100 mm in lines of 0.1 mm; the target 5 repeats behind the camera; outputs
        /// held 3 repeats; slow-down 3 repeats and braking 1 repeat before the stop.
        /// </summary>
        public SignalingTests()
        {
            m_Placement.Setup(p => p.RepeatHeight).Returns(100);
            m_Placement.Setup(p => p.LineHeight).Returns(0.1);
            m_Placement.Setup(p => p.ImagesPerLane).Returns(1);
            m_Placement.Setup(p => p.CameraToTarget).Returns(500);
            m_Placement.Setup(p => p.CameraToTarget_repeats).Returns(5);
            m_Placement.Setup(p => p.SignalDurationLines).Returns(3000);
            m_Placement.Setup(p => p.DefectSignalDuration_stripes).Returns(1);
            m_Placement.Setup(p => p.SlowDownDistance_mm).Returns(300);
            m_Placement.Setup(p => p.DecelerationDistance_mm).Returns(100);
            m_IOControl.Setup(s => s.OutputSignalsEnabled).Returns(true);
            m_IOControl.Setup(s => s.EnabledSignals).Returns(SignalTypes.TextureDefect);
            Register(m_Placement, SettingsType.Placement);
            Register(m_IOControl, SettingsType.IOControl);
            new SignalQueueSettings();
            new Brilato.Core.Services.SettingsService();
            new NullISnapshotLaneService();
            m_Board = new IOControlService();
            m_Queue = new SignalQueue();
            m_Output = new SignalOutputContext();
            m_Output.Initialize();
        }

        private static void Register<T>(Mock<T> settings, SettingsType type) where T : class
        {
            settings.As<ISettings>().Setup(s => s.Types).Returns(new[] { type });
            ServiceExtensions.Settings.Add((ISettings)settings.Object);
        }

        private void Configure()
        {
            var configurator = new SignalConfigurator();
            configurator.Initialize();
            configurator.ReconfigureOutputs();
        }

        [Fact]
        public void QueuedSignalFiresItsOutputWhenTheWebReachesTheTargetAndNotBefore()
        {
            m_IOControl.Setup(s => s.DefectControlForCurrentModeEnabled).Returns(true);
            Configure();
            ISignal reached = null;
            m_Output.SignalReached += s => reached = s;
            // Repeat 10, the only image: the signal stands at 11 and reaches the target at 16.
            ISignal signal = m_Queue.CreateSignal(10, 1, SignalTypes.TextureDefect);
            m_Queue.Add(signal);

            m_Output.Process(15.9);
            Assert.False(m_Board.Pins.HasFlag(IOPins.DefectIO));
            Assert.Null(reached);

            m_Output.Process(16);
            Assert.True(m_Board.Pins.HasFlag(IOPins.DefectIO));
            Assert.Same(signal, reached);

            m_Output.Process(19);
            Assert.False(m_Board.Pins.HasFlag(IOPins.DefectIO));
            Assert.True(m_Queue.IsEmpty);
        }

        /// <summary>
        /// The camera info service hands each acquired stripe's line (as the statistics counted it) to
        /// the signal output: the queued signal raises its pin when the line reaches its target.
        /// </summary>
        [Fact]
        public void AcquiredLinesOfTheCameraInfoServiceRaiseTheOutputAtTheTarget()
        {
            using var services = new RegisteredServices();
            var statistics = new Mock<Brilato.Core.IStatisticsInputService>();
            services.Add(statistics, ServiceType.Statistics);
            var cameraInfo = services.Create(ServiceType.CameraInfo, () => new JalbeNix.CameraLogic.CameraInfoService());
            services.Create(ServiceType.SignalOutput, () => new SignalOutputContext()).Initialize();
            m_IOControl.Setup(s => s.DefectControlForCurrentModeEnabled).Returns(true);
            Configure();
            // At 11; the target (16) is line 16000.
            m_Queue.Add(m_Queue.CreateSignal(10, 1, SignalTypes.TextureDefect));

            foreach (var (line, high) in new[] { (15000L, false), (15999L, false), (16000L, true) })
            {
                statistics.Setup(s => s.AccumulatedMasterLines).Returns(line);
                cameraInfo.FireAcquiredLine(0, line);
                Assert.Equal(high, m_Board.Pins.HasFlag(IOPins.DefectIO));
            }
        }

        /// <summary>
        /// The program's placement settings: the target lies the camera-to-target distance plus the
        /// scan mode's placement offset behind the camera.
        /// </summary>
        [Fact]
        public void TheTargetOfTheRealPlacementSettingsCountsThePlacementOffset()
        {
            using var isolation = new SettingsIsolation();
            Register(m_IOControl, SettingsType.IOControl);
            var scanMode = new Mock<IScanModeInspectionSetting>();
            scanMode.Setup(s => s.PlacementOffset_mm).Returns(250);
            scanMode.Setup(s => s.CameraStripeHeight_lines).Returns(100);
            scanMode.Setup(s => s.CameraPhysicalStripeHeight_mm).Returns(10);
            Register(scanMode, SettingsType.ScanModeInspection);
            new RollSettings { PhysicalRepeatHeight_mm = 500 }.Register();
            new HardwareSettings().Register();
            var placement = new PlacementSettings();
            placement.Register();
            placement.Initialize();
            new SignalQueueSettings();
            m_IOControl.Setup(s => s.DefectControlForCurrentModeEnabled).Returns(true);
            Configure();
            // Signal at 11; the default 5000 mm to the target and 250 mm offset are 10.5 repeats of 500 mm.
            m_Queue.Add(m_Queue.CreateSignal(10, 1, SignalTypes.TextureDefect));

            m_Output.Process(21.4);
            Assert.False(m_Board.Pins.HasFlag(IOPins.DefectIO));
            m_Output.Process(21.5);
            Assert.True(m_Board.Pins.HasFlag(IOPins.DefectIO));
        }

        [Fact]
        public void SlowDownPrecedesFinalStopByTheSlowDownDistance()
        {
            m_IOControl.Setup(s => s.RewinderControlForCurrentModeEnabled).Returns(true);
            Configure();
            m_Queue.Add(m_Queue.CreateSignal(10, 1, SignalTypes.TextureDefect));

            double slowDown = double.NaN, finalStop = double.NaN, stopEnd = double.NaN;
            for (int step = 800; step < 1700; step++)
            {
                double web = step / 100.0;
                m_Output.Process(web);
                if (double.IsNaN(slowDown) && m_Board.Pins.HasFlag(IOPins.SlowDown)) slowDown = web;
                if (double.IsNaN(finalStop) && m_Board.Pins.HasFlag(IOPins.FinalStop)) finalStop = web;
                if (!double.IsNaN(finalStop) && double.IsNaN(stopEnd) && !m_Board.Pins.HasFlag(IOPins.FinalStop)) stopEnd = web;
            }

            Assert.Equal(3, finalStop - slowDown, 1);
            // The final stop ends the braking distance before the target (16).
            Assert.Equal(15, stopEnd, 1);
        }

        /// <summary>
        /// In reverse the defect lies before the camera: the real placement settings keep the sign of
        /// the camera-to-defect distance and apply the two-repeat minimum to its size.
        /// </summary>
        [Fact]
        public void ReverseCameraToDefectOfTheRealPlacementSettingsKeepsItsSign()
        {
            using var isolation = new SettingsIsolation();
            using var services = new RegisteredServices();
            services.Add(new Mock<IStatusMessageService>(), ServiceType.StatusMessage);
            m_IOControl.Setup(s => s.RewindHandling).Returns(RewindHandling.Reverse);
            Register(m_IOControl, SettingsType.IOControl);
            Register(new Mock<IScanModeInspectionSetting>(), SettingsType.ScanModeInspection);
            Register(new Mock<IImageAcquisitionSettings>(), SettingsType.ImageAcquisition);
            Register(new Mock<IInspectionSettings>(), SettingsType.Inspection);
            Register(new Mock<Brilato.Core.IWebViewingSettings>(), SettingsType.WebViewing);
            new RollSettings { PhysicalRepeatHeight_mm = 300 }.Register();
            new HardwareSettings().Register();
            var placement = new PlacementSettings();
            placement.Register();
            placement.Initialize();
            Assert.True(placement.Initialized);

            placement.CameraToDefect = -1000;
            Assert.Equal(-1000, placement.CameraToDefect);
            placement.CameraToDefect = -450;   // below two repeats of 300 mm
            Assert.Equal(-600, placement.CameraToDefect);
        }

        /// <summary>
        /// Four relays give Output2, Output3 and Output1 as lane pins (Output5 is inspection active);
        /// the rewinder of the new rewind handling takes Output2 and Output3 off them.
        /// </summary>
        [Fact]
        public void TheRewinderPinsOfTheNewRewindHandlingLeaveTheLanePins()
        {
            using var isolation = new SettingsIsolation();
            new HardwareSettings().Register();
            var io = new IOControlSettings { RewinderControlPharmaEnabled = true };
            io.Initialize();
            Assert.Equal(new[] { IOPins.Output2, IOPins.Output3, IOPins.Output1 }, io.AvailableLaneIOPins);

            io.RewindHandling = RewindHandling.Angle60;
            Assert.Equal(new[] { IOPins.Output1 }, io.AvailableLaneIOPins);
        }

        [Fact]
        public void PharmaReverseStepsFromFirstDefectThroughSlowDownAndReverseBackToWaiting()
        {
            m_IOControl.Setup(s => s.RewindHandling).Returns(RewindHandling.PharmaReverseEnabled);
            m_IOControl.Setup(s => s.RewinderControlForCurrentModeEnabled).Returns(true);
            m_Placement.Setup(p => p.PharmaSlowDownAtFirstDefect).Returns(true);
            Configure();
            var pharma = (PharmaReverseStrategy)m_Output.GetStrategies(SignalTypes.DefectFound).Single();
            m_Queue.Add(new InspectionSignal(10, 1) { Types = SignalTypes.DefectFound });

            m_Output.Process(10.5);
            Assert.IsType<WaitForFirstDefectState>(pharma.CurrentState);

            m_Output.Process(11);
            Assert.IsType<SlowingDownState>(pharma.CurrentState);
            Assert.True(m_Board.Pins.HasFlag(IOPins.SlowDown));

            m_Output.Process(11.5);
            Assert.IsType<StopBackwardsState>(pharma.CurrentState);

            // Back on the way to the defect: the final stop ramps up, then the defect is reached.
            m_Output.Process(12);
            Assert.True(m_Board.Pins.HasFlag(IOPins.FinalStop));
            m_Output.Process(10);
            Assert.IsType<WaitForFirstDefectState>(pharma.CurrentState);
            Assert.Equal(IOPins.None, m_Board.Pins & (IOPins.SlowDown | IOPins.FinalStop));
            Assert.True(m_Queue.IsEmpty);
        }
    }
}
