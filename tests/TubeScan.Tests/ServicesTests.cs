/*
 * Tests the Brilato.Core services used by remote control and startup. QLinkConnectService is
 * tested with mocked order, storage, lane and counter services, and also from pool threads while a
 * dedicated thread runs its dispatcher. Job loading is tested as a chain from storage to jobs, and
 * pharma reverse as a sequence of inspection and camera events moving it from defect found to
 * reinspection. RegisteredServices and SettingsIsolation scopes undo each test's registrations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brilato.Core.Services.QLinkConnect;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Inspection.RollCounter;
using TubeContracts.IO;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeSystem.Workflow.NetCounters;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// The Brilato.Core services the remote control and the start use; they share the registry.
    /// </summary>
    [Collection(nameof(CoreServicesTests))]
    public class ServicesTests
    {
        [Fact]
        public void QLinkConnectAnswersTheCurrentOrderAndHandsJobLaneAndCounterRequestsOn()
        {
            // The order has one position for article ART-1 and one roll whose repeat counter of 12
            // must come back as the total repeat count.
            var order = new Order("O-7") { OrderDescription = "labels" };
            order.AddPosition("ART-1", "JobA");
            order.AddRoll(new RollTicket(Path.GetTempPath()) { RollID = "R-1", OrderPosition = 1, ArticleID = "ART-1", RepeatCounter = 12 });
            var orders = new Mock<IOrderService>();
            orders.Setup(o => o.Current).Returns(order);
            var storage = new Mock<IStorageService>();
            storage.Setup(s => s.CurrentJobName).Returns("JobB");
            var lane = new Mock<IWebLane>();
            lane.Setup(l => l.LeftMM).Returns(10);
            lane.Setup(l => l.WidthMM).Returns(50);
            var lanes = new Mock<ILaneService>();
            // Both web lanes are the same mock, at 10 mm from the left and 50 mm wide, the same
            // values as the lane change request below.
            lanes.Setup(l => l.GetWebLanes()).Returns(new[] { lane.Object, lane.Object });
            var counter = new Mock<IRollCounterReadService>();
            // The first read gives 12 and every later read gives 0, so a reset that reads before
            // and after reports 12 as old and 0 as new.
            counter.SetupSequence(c => c.RepeatCount).Returns(12).Returns(0);

            using (var services = new RegisteredServices())
            {
                services.Add(orders, ServiceType.OrderService);
                services.Add(storage, ServiceType.Storage);
                services.Add(lanes, ServiceType.LaneService);
                services.Add(counter, ServiceType.RollCounter);
                var connect = new QLinkConnectService();
                services.Add(connect);
                // Initialize runs after all four mocked services are registered.
                connect.Initialize();
                string job = null;
                var resets = 0;
                connect.LoadTemplateRequest += name => job = name;
                // Counts each call and always returns true, which appears as Success in the reset
                // answer.
                connect.ResetRoll += (a, b) => ++resets > 0;

                var current = connect.GetCurrentOrder().Order;
                Assert.Equal(("O-7", "labels"), (current.OrderID, current.OrderDescription));
                var position = current.Positions.Single();
                Assert.Equal("ART-1", position.Article.ArticleID);
                Assert.Equal(("R-1", 12L), (position.Rolls.Single().RollID, position.Rolls[0].TotalRepeatCount));

                // LoadJob answers with the job name and raises LoadTemplateRequest with that name.
                Assert.Equal("JobB", connect.LoadJob(new JobLoadRequest { JobName = "JobB" }).JobName);
                Assert.Equal("JobB", job);

                var changed = connect.ChangeLanes(new LaneChangeRequest { LaneOffset = 10, Lanes = new[] { 50.0, 50.0 } });
                // SetLanes must receive the offset and the widths in request order.
                lanes.Verify(l => l.SetLanes(10, It.Is<IEnumerable<double>>(w => w.SequenceEqual(new[] { 50.0, 50.0 }))));
                Assert.Equal(10.0, changed.LaneOffset);
                Assert.Equal(new[] { 50.0, 50.0 }, changed.Lanes);

                // The handler runs exactly once, and old and new counts are 12 and 0 from the
                // sequenced counter.
                var reset = connect.ResetCounters(new CounterResetRequest { Reset = true });
                Assert.Equal(1, resets);
                Assert.Equal((12L, 0L, true), (reset.OldRepeatCount, reset.NewRepeatCount, reset.Success));
            }
        }

        /// <summary>
        /// As a hot-folder request comes in: from another thread, while the main thread runs its dispatcher.
        /// </summary>
        [Fact]
        public void QLinkConnectChangesFromAnotherThreadRunOnTheMainDispatcherAndAnswer()
        {
            // Records the thread the ImagesPerLane setter ran on, so the test can compare it with
            // the dispatcher thread.
            System.Threading.Thread changedOn = null;
            int images = 1;
            var roll = new Mock<TubeContracts.Configuration.IRollSettings>();
            roll.As<ISettings>().Setup(r => r.Types).Returns(new[] { SettingsType.Roll });
            // SetupProperty stores the repeat height that is set, so it can be read back as 300.
            roll.SetupProperty(r => r.PhysicalRepeatHeight_mm);
            roll.SetupGet(r => r.ImagesPerLane).Returns(() => images);
            roll.SetupSet(r => r.ImagesPerLane = It.IsAny<int>()).Callback<int>(value => { changedOn = System.Threading.Thread.CurrentThread; images = value; });
            var lanes = new Mock<ILaneService>();
            // Makes the lane change fail on the dispatcher thread, to check that the exception
            // reaches the caller.
            lanes.Setup(l => l.SetLanes(It.IsAny<double>(), It.IsAny<IEnumerable<double>>())).Throws(new InvalidOperationException("no web"));
            QLinkConnectService connect = null;
            System.Windows.Threading.Dispatcher main = null;
            // Its own frame, as the start runs it: Mono's Dispatcher.Run shares one frame across threads.
            var running = new System.Windows.Threading.DispatcherFrame();
            var ready = new System.Threading.ManualResetEventSlim();
            // Creates the service and captures the dispatcher on this thread, signals readiness,
            // and then blocks in PushFrame pumping work until the frame's Continue is set to
            // false; as a background thread it does not keep the process alive.
            var mainThread = new System.Threading.Thread(() =>
            {
                connect = new QLinkConnectService();
                main = System.Windows.Threading.Dispatcher.CurrentDispatcher;
                ready.Set();
                System.Windows.Threading.Dispatcher.PushFrame(running);
            }) { IsBackground = true };
            using (new SettingsIsolation())
            using (var services = new RegisteredServices())
            {
                ServiceExtensions.Settings.Add((ISettings)roll.Object);
                services.Add(lanes, ServiceType.LaneService);
                mainThread.Start();
                // Waiting first guarantees that connect and main are set before they are used.
                Assert.True(ready.Wait(5000));
                services.Add(connect);
                try
                {
                    // Task.Run sends the request from a pool thread, and the assertion below
                    // checks that the setter still ran on mainThread.
                    var changed = System.Threading.Tasks.Task.Run(() => connect.ChangeRepeat(new RepeatChangeRequest { RepeatHeight = 300, ImagesPerLane = 2 }));
                    Assert.True(changed.Wait(10000));
                    Assert.Equal((300.0, 2), (changed.Result.RepeatHeight, changed.Result.ImagesPerLane));
                    Assert.Same(mainThread, changedOn);

                    // A change that fails there fails for the caller, and the next is answered too.
                    var failed = System.Threading.Tasks.Task.Run(() => connect.ChangeLanes(new LaneChangeRequest { LaneOffset = 10, Lanes = new[] { 50.0 } }));
                    // Task.Wait wraps the exception in an AggregateException; its inner message is
                    // the one the lane mock threw.
                    Assert.Equal("no web", Assert.Throws<AggregateException>(() => failed.Wait(10000)).InnerException.Message);
                    // A request sent after the failure is still answered, so the dispatcher loop
                    // survived the exception.
                    changed = System.Threading.Tasks.Task.Run(() => connect.ChangeRepeat(new RepeatChangeRequest { RepeatHeight = 200, ImagesPerLane = 3 }));
                    Assert.True(changed.Wait(10000));
                    Assert.Equal(3, changed.Result.ImagesPerLane);
                }
                finally
                {
                    // Queues the end of the frame on the main dispatcher, which makes PushFrame
                    // return and ends mainThread.
                    main.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => running.Continue = false));
                }
            }
        }

        [Fact]
        public void LoadingTheSettingsFinishesTheJobLoad()
        {
            using (var registered = new RegisteredServices())
            {
                // Create registers the service under the given type; storage is initialized before
                // jobs so jobs can find it.
                var storage = registered.Create(ServiceType.Storage, () => new Brilato.Core.Services.StorageService());
                storage.Initialize();
                var jobs = registered.Create(ServiceType.Job, () => new TubeScan.Services.JobService());
                jobs.Initialize();
                var finished = new List<bool>();
                jobs.JobLoadFinished += finished.Add;

                // One Load must raise JobLoadFinished exactly once, with true.
                storage.Load();

                Assert.Equal(new[] { true }, finished);
            }
        }

        [Fact]
        public void PharmaReverseWaitsForResyncWhileTheWebIsBackAtTheDefect()
        {
            using (new SettingsIsolation())
            using (var registered = new RegisteredServices())
            {
                // Register places these IO settings in the isolated settings, turning on pharma
                // reverse handling.
                new Brilato.Core.SystemSettings.IOControlSettings { RewindHandling = TubeContracts.Enums.RewindHandling.PharmaReverseEnabled }.Register();
                var camera = new Mock<TubeContracts.Hardware.ICameraInfoService>();
                camera.Setup(c => c.MaxSignalLine).Returns(5000);
                registered.Add(camera, ServiceType.CameraInfo);
                var inspection = new Mock<TubeContracts.Inspection.IInspectionService>();
                // Repeat 7 is the repeat number that ToggleAccept and CanInspect use, and the one
                // RollMapReset reports.
                inspection.Setup(i => i.LastInspectedRepeat).Returns(new TubeContracts.Inspection.InspectedRepeatInfo { RepeatIndex = 7 });
                registered.Add(inspection, ServiceType.Inspection);
                var pharma = registered.Create(ServiceType.Pharma, () => new TubeScan.Services.PharmaService());
                pharma.Initialize();
                var resets = new List<int>();
                pharma.RollMapReset += resets.Add;
                var defect = new Mock<JalbeNix.ServiceRegistry.InspectionResult>();
                // An inspected result with an error is what moves the pharma service to waiting
                // for a stop.
                defect.Setup(r => r.HasError).Returns(true);
                defect.Object.Inspected = true;

                // Raises RepeatInspected with a null sender and the defective result as its
                // argument.
                inspection.Raise(i => i.RepeatInspected += null, null, defect.Object);
                Assert.Equal(PharmaState.DefectFoundWaitingForStop, pharma.PharmaState);
                Assert.True(pharma.ToggleAccept(7));
                Assert.False(pharma.CanInspect(7));

                camera.Raise(c => c.AcquiredLine += null, new TubeContracts.Hardware.CameraStripeInfo(6000, 0, 0) { SignalLine = 4800 });
                Assert.Equal((true, PharmaState.DefectFoundRewinding), (pharma.WaitingForReSync, pharma.PharmaState));
                camera.Raise(c => c.AcquiredLine += null, new TubeContracts.Hardware.CameraStripeInfo(6500, 0, 0) { SignalLine = 5000 });
                Assert.Equal((false, PharmaState.WaitingForReinspection), (pharma.WaitingForReSync, pharma.PharmaState));
                Assert.Equal(new[] { 7 }, resets);
            }
        }
    }
}
