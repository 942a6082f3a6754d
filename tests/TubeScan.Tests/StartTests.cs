using System;
using System.IO;
using AuxiliaryFunctions.IO;
using JalbeNix.ServiceRegistry;
using TubeContracts.IO;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow.NetCounters;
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
        public void ATicketLeftInProductionIsRecoveredAtTheStartWhenTheSavedSettingSaysSo()
        {
            if (Directory.Exists(Directories.PathOrders))
                Directory.Delete(Directories.PathOrders, true);
            // A roll that was in production when the program ended.
            var production = new TubeSystem.Workflow.DirectoryQueues.WatchingDirectoryQueue(Directories.PathOrders, Directories.PathTicketQueueProduction, RollState.InProduction);
            Assert.True(System.Threading.SpinWait.SpinUntil(() => production.IsReady, 10000));
            var order = new Order("4711");
            order.AddPosition("Label A", "JobA");
            var roll = new RollTicket("SN42", "Press 1", true, order, "R 7", Directories.PathOrders, production.QueuePath, "JobA");
            roll.RelativeDirectory = Path.Combine("..", "..", "4711", roll.FileNameWithoutExt);
            Directory.CreateDirectory(roll.AbsoluteDirectory);
            production.Enqueue(roll);
            // Saved: a roll map flushed every 30 s, so a crashed roll is recovered (a negative interval, the default, deletes it).
            var saved = new Brilato.Core.SystemSettings.RollMapSettings { FlushIntervalSeconds = 30 };
            Directory.CreateDirectory(Directories.PathConfig); // as the start makes it; an earlier test may have removed it
            new Brilato.Core.Services.Storage(new Brilato.Core.Services.ArticleStorageEventArgs(Directories.PathConfig, "DEFAULT_JOB", StoreIn.Job)).Save(saved);
            string[] Tickets(string queue) => Directory.GetFiles(Path.Combine(Directories.PathOrders, queue), "*" + RollTicket.FileExtension);
            try
            {
                // The recovery runs beside the start; the program runs until it is done.
                var input = new InputWhileRunning(() => Assert.True(System.Threading.SpinWait.SpinUntil(() => Tickets(Directories.PathTicketQueuePending).Length > 0, 20000)));
                Assert.Equal(0, RunProgramInADomainOfItsOwn(input));
                Assert.Null(input.Failure);
                Assert.Empty(Tickets(Directories.PathTicketQueueProduction));
                Assert.Equal(roll.RollUniqueID, RollTicketExtensions.LoadTicket(Assert.Single(Tickets(Directories.PathTicketQueuePending))).RollUniqueID);
            }
            finally
            {
                // the saved setting and the copy its storage keeps in backup (read where the file is missing)
                File.Delete(Path.Combine(Directories.PathConfig, "RollMapSettings.User.xml"));
                File.Delete(Path.Combine(Directories.PathConfig, "backup", "RollMapSettings.User.xml"));
                Directory.Delete(Directories.PathOrders, true);
            }
        }

        [Fact]
        public void QLinkConnectsJobLoadLoadsTheNamedJobsSettings()
        {
            string job = Path.Combine(Directories.PathJobs, "JOB-A");
            Directory.CreateDirectory(job);
            new Brilato.Core.Services.Storage(new Brilato.Core.Services.ArticleStorageEventArgs(job, "JOB-A", StoreIn.Job)).Save(new Brilato.Core.SystemSettings.RollMapSettings { FlushIntervalSeconds = 45 });
            (string, int) loaded = default;
            // As the hot folder asks: from another thread while the program runs.
            var input = new InputWhileRunning(() =>
            {
                var connect = (IQLinkConnectService)ServiceExtensions.Services[ServiceType.QLinkConnect];
                var answer = connect.LoadJob(new JobLoadRequest { JobName = "JOB-A" });
                loaded = (answer.JobName, ((Brilato.Core.SystemSettings.RollMapSettings)ServiceExtensions.Settings[SettingsType.RollMap]).FlushIntervalSeconds);
            });
            try
            {
                Assert.Equal(0, RunProgram(input, "/NoSplash"));
                Assert.Null(input.Failure);
                Assert.Equal(("JOB-A", 45), loaded);
            }
            finally
            {
                Directory.Delete(job, true);
                SettingsIsolation.LeaveNoSettingsService();
            }
        }

        [Fact]
        public void MainMemoryGrowsAndRebuildsForAnotherTraversingImageCount()
        {
            int subsampling = 2;
            var inspection = new Moq.Mock<TubeContracts.Configuration.IInspectionSettings>();
            inspection.Setup(i => i.SubsamplingHorizontal).Returns(() => subsampling);
            inspection.Setup(i => i.SubsamplingVertical).Returns(() => subsampling);
            inspection.Setup(i => i.SubsamplingIsEnabled).Returns(() => subsampling != 1);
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
                    // Fewer traversing images: rebuilt, as the camera thread cycles through all of them; the
                    // recipe has turned subsampling off meanwhile, and the old downsampled buffers are freed too.
                    subsampling = 1;
                    Brilato.Core.tsMemory.ReinitMainMemory(32, 16, 1, 16, 4, 8, 3);
                    Assert.NotSame(first, Brilato.Core.tsMemory.Instance);
                    Assert.Null(first.mCurrentLiveImageDownsampled);
                    Assert.Null(first.mReferenceAveragingCloneDownsampled);
                    Assert.Equal(3, Brilato.Core.tsMemory.Instance.TraversingCameraImages.Length);
                    // A job of the same sizes turns subsampling on again: rebuilt with the downsampled buffers.
                    subsampling = 2;
                    Brilato.Core.tsMemory.ReinitMainMemory(32, 16, 1, 16, 4, 8, 3);
                    Assert.NotNull(Brilato.Core.tsMemory.Instance.FeatureMapByteDownsampled);
                    Assert.NotNull(Brilato.Core.tsMemory.Instance.mCurrentLiveImageDownsampled);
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
