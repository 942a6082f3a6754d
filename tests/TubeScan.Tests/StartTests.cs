using System;
using System.IO;
using Xunit;

namespace TubeScan.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Runs the program's Main with this standard input; where the main window cannot run, it runs
        /// until the input ends.
        /// </summary>
        internal static int RunProgram(TextReader input, params string[] args)
        {
            Console.SetIn(input);
            var main = typeof(TubeScan.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Runs TubeScan.exe as a start of its own, as a process of its own starts it: in a domain with
        /// its own registry, where TubeScan.exe is the entry assembly, with this config file (or none)
        /// and standard input. The domain stays: Mono fails to load TubeScan.exe into a later domain
        /// once one that held it is unloaded.
        /// </summary>
        internal static int RunProgramInADomainOfItsOwn(TextReader input, string configurationFile = null)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TubeScan.exe"); // beside its libraries, not a shadow copy
            var domain = AppDomain.CreateDomain("TubeScan", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe), ConfigurationFile = configurationFile });
            domain.SetData(nameof(input), input);
            domain.DoCallBack(TakeInput);
            return domain.ExecuteAssembly(exe, new[] { "/NoSplash" });
        }

        /// <summary>the program domain's standard input: the one the test put into its data</summary>
        private static void TakeInput()
        {
            Console.SetIn((TextReader)AppDomain.CurrentDomain.GetData("input"));
        }

        /// <summary>
        /// A standard input that, read first once all has started, does what a test does while the
        /// program runs, then ends; a failure is kept for the test (the program reads on a thread of its own).
        /// </summary>
        internal sealed class InputWhileRunning : TextReader
        {
            private readonly Action m_WhileRunning;

            public InputWhileRunning(Action whileRunning)
            {
                m_WhileRunning = whileRunning;
            }

            public Exception Failure { get; private set; }

            public override string ReadLine()
            {
                try
                {
                    m_WhileRunning();
                }
                catch (Exception e)
                {
                    Failure = e;
                }
                return null;
            }
        }

        [Fact]
        public void ProgramRunsToTheEnd()
        {
            var production = Brilato.Core.tsProductionData.Instance;
            Assert.Equal(0, RunProgram(new StringReader(""), "/NoSplash"));
            Assert.IsType<JalbeNix.WaitScreen.WaitScreenService>(JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.WaitScreens]);
            // The start sets up the production data as Core.ReInitFromDirectory does.
            Assert.NotNull(Brilato.Core.tsProductionData.Instance);
            Assert.NotSame(production, Brilato.Core.tsProductionData.Instance);
            Assert.NotNull(Brilato.Core.tsTCProductionData.Instance);
            Assert.NotNull(Brilato.Core.tsProductionData.Instance.ZoneProcessing);
            // And the main image memory, as large as the settings ask.
            var memory = Brilato.Core.tsMemory.Instance;
            var settings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings;
            Assert.Equal(((TubeContracts.Configuration.IScanModeInspectionSetting)settings[JalbeNix.ServiceRegistry.SettingsType.ScanMode]).AlignedStripeWidthTotalNumberOfUsedPixels, memory.CurrentWidth);
            Assert.Equal(((TubeContracts.Configuration.IRollSettings)settings[JalbeNix.ServiceRegistry.SettingsType.Roll]).MaxCameraRepeatHeight_lines, memory.CurrentHeight);
            Assert.Equal(((Brilato.Core.StripeCameraSettings)settings[JalbeNix.ServiceRegistry.SettingsType.StripeCamera]).StripeCameraSensorWidthPX, memory.CurrentStripeWidthPerCamera);
            Assert.Equal(((TubeContracts.Configuration.EagleView.IEagleViewCameraImage)settings[JalbeNix.ServiceRegistry.SettingsType.EagleView]).NumberOfTubeScanImageBuffers, memory.CurrentTraversingCameraImagesLength);
            // Its new roll ticket takes the repeat config from the settings the start registered.
            ((Brilato.Core.IWebViewingSettings)JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.WebViewing]).RotateLiveImage = true;
            var ticket = new TubeSystem.Objects.Orders.RollTicket(System.IO.Path.GetTempPath());
            JalbeNix.QLink.Services.IRollTicketExtensions.UpdateRepeatConfig(ticket);
            Assert.True(ticket.RepeatConfig.RotateLiveImage);
            SettingsIsolation.LeaveNoSettingsService();
        }

        [Fact]
        public void MainMemoryGrowsAndRebuildsForAnotherTraversingImageCount()
        {
            var inspection = new Moq.Mock<TubeContracts.Configuration.IInspectionSettings>();
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(1);
            inspection.Setup(i => i.SubsamplingVertical).Returns(1);
            inspection.Setup(i => i.RepeatsInReferenceImage).Returns(1);
            inspection.Setup(i => i.StripedBitmapRingBufferLines).Returns(16);
            inspection.As<JalbeNix.ServiceRegistry.ISettings>().Setup(i => i.Types).Returns(new[] { JalbeNix.ServiceRegistry.SettingsType.Inspection });
            var eagleView = new JalbeNix.EagleView.Settings.CameraImage.EagleViewCameraImageSettings { ImageWidth = 8, ImageHeight = 8 };
            var memory = Brilato.Core.tsMemory.Instance;
            try
            {
                using (new SettingsIsolation())
                {
                    JalbeNix.ServiceRegistry.ServiceExtensions.Settings.Add((JalbeNix.ServiceRegistry.ISettings)inspection.Object);
                    JalbeNix.ServiceRegistry.ServiceExtensions.Settings.Add(eagleView);
                    Brilato.Core.tsMemory.Instance = null;
                    Brilato.Core.tsMemory.ReinitMainMemory(64, 32, 2, 32, 8, 16, 4);
                    var first = Brilato.Core.tsMemory.Instance;
                    // A smaller job keeps the memory (and the buffers the threads hold).
                    Brilato.Core.tsMemory.ReinitMainMemory(32, 16, 1, 16, 4, 8, 4);
                    Assert.Same(first, Brilato.Core.tsMemory.Instance);
                    Assert.Equal(64, first.CurrentWidth);
                    // Fewer traversing images: rebuilt, as the camera thread cycles through all of them.
                    Brilato.Core.tsMemory.ReinitMainMemory(32, 16, 1, 16, 4, 8, 3);
                    Assert.NotSame(first, Brilato.Core.tsMemory.Instance);
                    Assert.Equal(3, Brilato.Core.tsMemory.Instance.TraversingCameraImages.Length);
                    Brilato.Core.tsMemory.Instance.Dispose();
                }
            }
            finally
            {
                Brilato.Core.tsMemory.Instance = memory;
            }
        }
    }
}
