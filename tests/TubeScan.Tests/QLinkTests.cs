/*
 * Tests the QLink pieces: parsing roll input, keeping the sample input in the settings file,
 * proposing the next roll ID, building rewinder signals and moving roll tickets between the order
 * queues. Every test runs with an always-in-production service and fresh extension settings
 * registered by the constructor and removed by Dispose. Press sets up the order service with its
 * storage, licence, roll counter, next-roll and settings services on real order folders. It
 * deletes those folders before and after, and it restores the registry when disposed. Tests that
 * register their own mocks restore the previous entries in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brilato.Core.SystemSettings.QLink;
using JalbeNix.QLink.Services;
using JalbeNix.QLink.UI;
using JalbeNix.Signaling.Interface;
using Moq;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using JalbeNix.QLink;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// Shares the registry's extension settings with the hot-folder tests, so it runs in their collection.
    /// </summary>
    [Collection(nameof(HotFolderTests))]
    public class QLinkTests : IDisposable
    {
        /// <summary>
        /// Registered for every test so the code under test sees production as running.
        /// </summary>
        private readonly InProduction m_Production = new InProduction();
        private readonly Brilato.Core.ExtensionManager.ExtensionSettings m_Extensions = new Brilato.Core.ExtensionManager.ExtensionSettings();
        /// <summary>
        /// Read at field initialization, before the constructor registers m_Extensions, so Dispose
        /// can put the earlier settings back.
        /// </summary>
        private readonly ISettings m_FormerExtensions = ServiceExtensions.Settings[SettingsType.ExtensionSettings];

        public QLinkTests()
        {
            ServiceExtensions.Register(m_Production);
            m_Extensions.Register();
        }

        /// <summary>
        /// Gives the registry back what it held before.
        /// </summary>
        public void Dispose()
        {
            ServiceExtensions.Services.Unregister(m_Production);
            m_Extensions.UnRegister();
            if (m_FormerExtensions != null)
                ServiceExtensions.Settings.Add(m_FormerExtensions);
        }

        [Fact]
        public void RollInfoParserSplitsOrderArticleAndRoll()
        {
            // The default QLink input expression: the roll ID holds order and article.
            const string expression = @"(?<RollID>(?<OrderID>[\w]+)\.(?<ArticleID>[\w]+)-[\w]+)";
            // Parse returns the named groups asked for: "4711.Cream50-03" gives order 4711,
            // article Cream50 and the whole string as roll ID.
            var results = QLinkInputParser.Parse("4711.Cream50-03", expression, new[] { "OrderID", "ArticleID", "RollID" });
            Assert.Equal("4711", results["OrderID"]);
            Assert.Equal("Cream50", results["ArticleID"]);
            Assert.Equal("4711.Cream50-03", results["RollID"]);
            // Without a dot the expression does not match and the result is empty.
            Assert.Empty(QLinkInputParser.Parse("no roll", expression, new[] { "OrderID", "ArticleID", "RollID" }));
        }

        [Fact]
        public void SampleRollInputIsKeptInTheQLinkSettingsFile()
        {
            // A unique temporary folder keeps runs apart; finally deletes it even when an assert
            // fails.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "QLinkTests_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                var settings = new QLinkConfiguration { LastSampleRollInput = new RollInfoInput("4711", "Cream50", "03", "BC 4711") };
                Brilato.Core.nqSafeSerializationWrapper.SerializeToFile(settings, System.IO.Path.Combine(dir, "QLinkConfiguration.xml"), 1, "settings", false);

                // Reading the file back must give the same four values of the sample roll input.
                var read = Brilato.Core.nqSafeSerializationWrapper.DeserializeFromFile<QLinkConfiguration>(dir, "QLinkConfiguration.xml", 1).LastSampleRollInput;

                Assert.Equal(("4711", "Cream50", "03", "BC 4711"), (read.OrderID, read.ArticleID, read.RollID, read.Barcode));
            }
            finally
            {
                System.IO.Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RenamedProductionRollProposesTheNextRollID()
        {
            var next = new NextRollTicketService();
            next.Initialize();
            Assert.True(next.Initialized);

            // Naming a ticket lets the service propose the next ID: "ROLL-0041" gives "ROLL-42",
            // the number raised by one and printed without leading zeros.
            new RollTicket().RollID = "ROLL-0041";
            Assert.Equal("ROLL-42", next.RollID);
            // A roll ID without a number leaves no proposal.
            new RollTicket().RollID = "no number";
            Assert.False(next.IsSet);
        }

        [Fact]
        public void RewinderSignalsAreBuiltAtTheDefectPositions()
        {
            // Records the repeat and signal types of each created signal, to check which defects
            // yielded one.
            var created = new List<(int repeat, SignalTypes types)>();
            var added = new List<ISignal>();
            var signalQueue = new Mock<ISignalQueue>();
            signalQueue.As<IService>().Setup(q => q.ServiceType).Returns(ServiceType.SignalQueue);
            signalQueue.Setup(q => q.CreateSignal(It.IsAny<int>(), It.IsAny<int>(), It.IsAny<SignalTypes>()))
                .Returns((int repeat, int image, SignalTypes types) => { created.Add((repeat, types)); return Mock.Of<ISignal>(); });
            signalQueue.Setup(q => q.Add(It.IsAny<ISignal>())).Callback<ISignal>(added.Add);
            var rewinder = new Mock<IQLinkRewinderSettings>();
            rewinder.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.QLinkRewindSettings });
            var roll = new Mock<IRollSettings>();
            roll.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.RollSettings });
            // One image per lane.
            roll.Setup(s => s.ImagesPerLane).Returns(1);
            // The previous queue and settings are noted so finally can restore them.
            var formerQueue = ServiceExtensions.Services[ServiceType.SignalQueue] as IService;
            var formerSettings = new[] { ServiceExtensions.Settings[SettingsType.QLinkRewindSettings], ServiceExtensions.Settings[SettingsType.RollSettings] };
            ServiceExtensions.Register(signalQueue.As<IService>().Object);
            ServiceExtensions.Settings.Add(rewinder.As<ISettings>().Object);
            ServiceExtensions.Settings.Add(roll.As<ISettings>().Object);
            try
            {
                // Two lanes, the rewinder at position 10 of 100.
                var data = new RewinderDefectsData(2) { Maximum = 100, Position = 10 };
                // A severe defect at 40 on lane 1, an accepted hole at 60 and a severe defect at
                // 5, behind position 10, on lane 0.
                data.Defects[1].Add(new LaneError(1, 40, InspectionDefectType.SevereDefect, 2));
                data.Defects[0].Add(new LaneError(0, 60, InspectionDefectType.Hole, 1) { Accepted = true });
                data.Defects[0].Add(new LaneError(0, 5, InspectionDefectType.SevereDefect, 1));

                new QLinkSignalQueue(10).PopulateQueue(data, 2);

                // The accepted defect gives no signal, the one behind the rewinder's position none to the queue.
                Assert.Equal(new[] { (40, SignalTypes.StopAndWaste | SignalTypes.SevereFlagged) }, created);
                // Only the defect at 40 reaches the queue.
                signalQueue.Verify(q => q.Add(It.IsAny<ISignal>()), Times.Once);
                // The signal stops only the defect's lane.
                Assert.Equal(LaneType.Get(1), Assert.Single(added).LaneMask);
            }
            finally
            {
                // Removes the mocks and then re-registers the former entries, skipping empty
                // slots.
                ServiceExtensions.Services.Unregister(signalQueue.As<IService>().Object);
                ServiceExtensions.Settings.Remove(rewinder.As<ISettings>().Object);
                ServiceExtensions.Settings.Remove(roll.As<ISettings>().Object);
                if (formerQueue != null)
                    ServiceExtensions.Register(formerQueue);
                foreach (var settings in formerSettings.Where(f => f != null))
                    ServiceExtensions.Settings.Add(settings);
            }
        }

        [Fact]
        public void RollStartedAndFinishedMovesItsTicketFromProductionToPending()
        {
            using (var press = new Press())
            {
                // Start returns only once the order service reports ready.
                var orders = press.Start();
                orders.Change("4711");
                orders.Current.AddPosition("Cream50", "JobA");

                // The new ticket is filed in the production queue.
                orders.GenerateNewRollTicket();
                var roll = orders.CurrentRollTicket;
                Assert.Single(press.Tickets(AuxiliaryFunctions.IO.Directories.PathTicketQueueProduction));

                orders.FinishRoll();

                // Unlicensed for the roll transfer, the ticket waits in Pending instead of going to Finished.
                Assert.Empty(press.Tickets(AuxiliaryFunctions.IO.Directories.PathTicketQueueProduction));
                Assert.Empty(press.Tickets(AuxiliaryFunctions.IO.Directories.PathTicketQueueFinished));
                var pending = Assert.Single(press.Tickets(AuxiliaryFunctions.IO.Directories.PathTicketQueuePending));
                // The pending file holds the same roll, now in state Pending.
                var stored = RollTicketExtensions.LoadTicket(pending);
                Assert.Equal((roll.RollUniqueID, RollState.Pending), (stored.RollUniqueID, stored.State));
            }
        }

        [Fact]
        public void RecoveryAtStartFinishesALeftoverProductionTicket()
        {
            // The first order service is left in place; the second Start below creates a new one
            // over the same folders.
            using (var press = new Press())
            {
                // A run that ended while its roll was in production.
                var crashed = press.Start();
                crashed.Change("4711");
                crashed.Current.AddPosition("Cream50", "JobA");
                crashed.GenerateNewRollTicket();
                var roll = crashed.CurrentRollTicket;
                Assert.Single(press.Tickets(AuxiliaryFunctions.IO.Directories.PathTicketQueueProduction));

                // At start-up the new service finds the production ticket and moves it to Pending.
                press.Start();

                Assert.Empty(press.Tickets(AuxiliaryFunctions.IO.Directories.PathTicketQueueProduction));
                var pending = Assert.Single(press.Tickets(AuxiliaryFunctions.IO.Directories.PathTicketQueuePending));
                Assert.Equal(roll.RollUniqueID, RollTicketExtensions.LoadTicket(pending).RollUniqueID);
            }
        }

        [Fact]
        public void ANewRollClearsTheRollMap()
        {
            using (var press = new Press())
            using (var services = new RegisteredServices())
            {
                var rollMap = services.Create(ServiceType.ROLLMAP_SERVICE, () => new TubeRecorder.DefectFileService());
                try
                {
                    rollMap.Initialize();
                    press.Start().GenerateNewRollTicket();
                    // Generating a roll ticket clears the roll map's defect data once.
                    Assert.Equal(1, rollMap.DefectsData.ClearCounter);
                }
                finally
                {
                    // Closed in finally so the service is shut even when the assert fails.
                    rollMap.Close();
                }
            }
        }

        /// <summary>
        /// The press side of the QLink workflow on its own orders folder: the order service with the
        /// storage, licence (none), roll counter, next-roll service and QLink settings it takes;
        /// gives the registry and the folders back afterwards.
        /// </summary>
        private sealed class Press : IDisposable
        {
            /// <summary>
            /// Disposed after the services are restored and before the folders are deleted.
            /// </summary>
            private readonly SettingsIsolation m_Settings = new SettingsIsolation();
            /// <summary>
            /// Services this press registered, and the ones they displaced, for Dispose to swap
            /// back.
            /// </summary>
            private readonly List<IService> m_Added = new List<IService>();
            private readonly List<IService> m_Former = new List<IService>();

            public Press()
            {
                // Leftover folders from earlier runs would add tickets to the counts the tests
                // check.
                Clean();
                new Brilato.Core.SystemSettings.QLink.QLinkConfiguration().Register();
                new Brilato.Core.ExtensionManager.ExtensionSettings().Register();
                new Brilato.Core.SystemSettings.RollCounterSettings().Register();
                // The report settings mock offers an empty list of recent operators.
                var report = new Mock<IPdfReportSettings>();
                report.As<ISettings>().Setup(r => r.Types).Returns(new[] { SettingsType.PdfReport });
                report.Setup(r => r.RecentOperators).Returns(new List<string>());
                ServiceExtensions.Settings.Add(report.As<ISettings>().Object);
                var storage = new Brilato.Core.Services.StorageService();
                storage.Initialize();
                Add(storage);
                Add(new Unlicensed());
                Add(new Brilato.Core.Services.RollCounterService());
                // Registered before Initialize.
                var next = new NextRollTicketService();
                Add(next);
                next.Initialize();
            }

            private void Add(IService service)
            {
                // A former entry is noted only when it is another instance, so re-adding a service
                // never brings itself back.
                if (ServiceExtensions.Services[service.ServiceType] is IService former && former != service)
                    m_Former.Add(former);
                ServiceExtensions.Register(service);
                m_Added.Add(service);
            }

            public OrderService Start()
            {
                // An order service this press added itself is not noted, so after the second Start
                // in the recovery test Dispose does not re-register the first one.
                if (ServiceExtensions.Services[ServiceType.Order] is IService former && !m_Added.Contains(former))
                    m_Former.Add(former);
                var orders = new OrderService();
                // Added to m_Added without Register here; Dispose still unregisters it.
                m_Added.Add(orders);
                orders.Initialize();
                Assert.True(orders.Initialized);
                // Waits up to 10 s for IsReady and fails the test if it never comes.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => orders.IsReady, 10000));
                return orders;
            }

            public string[] Tickets(string queue)
            {
                var path = System.IO.Path.Combine(AuxiliaryFunctions.IO.Directories.PathOrders, queue);
                // A queue folder that does not exist means no tickets, not an exception.
                return System.IO.Directory.Exists(path) ? System.IO.Directory.GetFiles(path, "*" + RollTicket.FileExtension) : new string[0];
            }

            private static void Clean()
            {
                // Deletes the orders, default order and debug folders with all their contents.
                foreach (var path in new[] { AuxiliaryFunctions.IO.Directories.PathOrders, AuxiliaryFunctions.IO.Directories.PathDefaultOrder, AuxiliaryFunctions.IO.Directories.PathDebug })
                    if (System.IO.Directory.Exists(path))
                        System.IO.Directory.Delete(path, true);
            }

            public void Dispose()
            {
                // Unregisters its own services first, then re-registers the ones they displaced,
                // then disposes the settings and deletes the folders.
                m_Added.ForEach(ServiceExtensions.Services.Unregister);
                m_Former.ForEach(ServiceExtensions.Register);
                m_Settings.Dispose();
                Clean();
            }
        }

        /// <summary>the licence service as it stands with no licence file</summary>
        private class Unlicensed : Brilato.Licensing.LicenseServiceImpl, IService
        {
            /// <summary>
            /// Reads a licence from a fresh temporary path where no file is created.
            /// </summary>
            public Unlicensed() : base(Brilato.Licensing.LicenseFactory.ReadLicense(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".lic")))
            {
            }

            /// <summary>
            /// Fills the licence slot of the registry.
            /// </summary>
            public ServiceType ServiceType => ServiceType.License;
        }

        /// <summary>
        /// The production state service, here always in production.
        /// </summary>
        private class InProduction : IService, IQLinkProductionService
        {
            /// <summary>
            /// Reports enabled and in production with no current state; ChangeState refuses, roll
            /// renaming and notifications do nothing, and asking for a roll ID by user input
            /// throws.
            /// </summary>
            public ServiceType ServiceType => ServiceType.QLinkProductionService;
            public event Action<string> PreSetRollID = id => { };
            public event Action<IProductionState, IRollTicketInfo> StateChanged = (s, r) => { };
            public bool IsEnabled => true;
            public bool IsInProduction => true;
            public IProductionState CurrentState => null;
            public bool ChangeState(IRollTicketInfo prev) => false;
            public void RenameRoll(bool show, IRollInfoInput rollInfo, TubeContracts.Enums.QLink.QLinkRollInfoSelectionFlags flags) { }
            public bool TryGetRollIDByUserInput(out string rollID) => throw new NotSupportedException();
            public void Notify(ConnectNotificationBase notification) { }
        }
    }
}
