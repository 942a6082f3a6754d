/*
 * Checks the fake input signal command of the digital input. The static constructor registers
 * mocked defect-queue and inspection services and restarts the digital input so that it works on
 * these services. It then gives the input three pin configurations, of which only channel 2 is
 * enabled. Each test clears the calls recorded on the shared defect-queue mock, runs the command
 * through the command registry, and checks the answer and whether the queue was told to skip its
 * next defect.
 */
using System.Linq;
using JalbeNix.CameraLogic;
using JalbeNix.DigitalInput;
using JalbeNix.ServiceRegistry;
using JalbeNix.TelnetCommandServer;
using Moq;
using TubeContracts.Configuration;
using TubeRecorder;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The digital input is started once per process, on the registry the signaling tests use.
    /// </summary>
    [Collection(nameof(SignalingTests))]
    public class DigitalInputTests
    {
        /// <summary>
        /// Static and shared by both tests, so each test clears its recorded invocations before it
        /// acts.
        /// </summary>
        private static readonly Mock<IDefectQueueService> s_DefectQueue = new Mock<IDefectQueueService>();

        static DigitalInputTests()
        {
            // The ServiceType setup comes before Register, so the mock already reports DefectQueue
            // when the registry receives it.
            s_DefectQueue.As<IService>().Setup(s => s.ServiceType).Returns(ServiceType.DefectQueue);
            ServiceExtensions.Register((IService)s_DefectQueue.Object);
            var inspection = new Mock<TubeContracts.Inspection.IInspectionService>();
            inspection.As<IService>().Setup(s => s.ServiceType).Returns(ServiceType.Inspection);
            ServiceExtensions.Register((IService)inspection.Object);
            new NullCameraInfoService();
            new DefectFileService();
            new SignalingTests();
            DigitalInput.Settings.Enabled = false;
            // The start (StartTests) may have started it on the program's services: start it
            // again on these, with one command.
            DigitalInput.Uninitialize();
            // ToList copies the matching commands first, so unregistering does not change the
            // registry while it is being enumerated.
            foreach (var command in CommandRegistry.Instance.OfType<FakeInputSignalCommand>().ToList())
            {
                CommandRegistry.Instance.Unregister(command);
            }
            DigitalInput.Initialize();
            // Pins 0 to 2, of which pin 2 classifies defects. (PinConfig holds WPF colours, which
            // Mono lacks.)
            var function = new Mock<IFunctionConfig>();
            function.Setup(f => f.Function).Returns(Functions.DefectClassification);
            // Channels 0 and 1 get disabled pins; all three pins share the one
            // defect-classification function mock.
            for (int channel = 0; channel < 3; channel++)
            {
                var pin = new Mock<IPinConfig>();
                pin.Setup(p => p.Channel).Returns(channel);
                pin.Setup(p => p.Enabled).Returns(channel == 2);
                pin.Setup(p => p.FunctionConfig).Returns(function.Object);
                DigitalInput.Settings.PinConfigs.Add(pin.Object);
            }
        }

        [Fact]
        public void FakeInputSignalRunsTheFunctionOfThePinOnThatChannel()
        {
            s_DefectQueue.Invocations.Clear();
            // Channel 2 with value 1 reaches the enabled pin, whose function must call
            // SkipNextDefectToBePlaced exactly once.
            Assert.Equal("result: { true }", CommandRegistry.Instance.Execute(null, "fakeinputsignal 2 1"));
            s_DefectQueue.Verify(q => q.SkipNextDefectToBePlaced(), Times.Once);
        }

        [Fact]
        public void WithoutACardTheCommandAnswersForChannelsWithoutPin()
        {
            s_DefectQueue.Invocations.Clear();
            // No pin is configured for channel 7, so the command answers false and the queue mock
            // must see no call.
            Assert.Equal("result: { false }", CommandRegistry.Instance.Execute(null, "fakeinputsignal 7 1"));
            s_DefectQueue.Verify(q => q.SkipNextDefectToBePlaced(), Times.Never);
        }
    }
}
