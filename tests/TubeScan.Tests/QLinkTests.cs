using System;
using System.Collections.Generic;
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
using Xunit;

namespace TubeScan.Tests
{
    /// <summary>
    /// Shares the registry's extension settings with the hot-folder tests, so it runs in their collection.
    /// </summary>
    [Collection(nameof(HotFolderTests))]
    public class QLinkTests : IDisposable
    {
        private readonly InProduction m_Production = new InProduction();
        private readonly Brilato.Core.ExtensionManager.ExtensionSettings m_Extensions = new Brilato.Core.ExtensionManager.ExtensionSettings();

        public QLinkTests()
        {
            ServiceExtensions.Register(m_Production);
            m_Extensions.Register();
        }

        public void Dispose()
        {
            ServiceExtensions.Services.Unregister(m_Production);
            m_Extensions.UnRegister();
        }

        [Fact]
        public void RollInfoParserSplitsOrderArticleAndRoll()
        {
            // The default QLink input expression: the roll ID holds order and article.
            const string expression = @"(?<RollID>(?<OrderID>[\w]+)\.(?<ArticleID>[\w]+)-[\w]+)";
            var results = QLinkInputParser.Parse("4711.Cream50-03", expression, new[] { "OrderID", "ArticleID", "RollID" });
            Assert.Equal("4711", results["OrderID"]);
            Assert.Equal("Cream50", results["ArticleID"]);
            Assert.Equal("4711.Cream50-03", results["RollID"]);
            Assert.Empty(QLinkInputParser.Parse("no roll", expression, new[] { "OrderID", "ArticleID", "RollID" }));
        }

        [Fact]
        public void RenamedProductionRollProposesTheNextRollID()
        {
            var next = new NextRollTicketService();
            next.Initialize();
            Assert.True(next.Initialized);

            new RollTicket().RollID = "ROLL-0041";
            Assert.Equal("ROLL-42", next.RollID);
            new RollTicket().RollID = "no number";
            Assert.False(next.IsSet);
        }

        [Fact]
        public void RewinderSignalsAreBuiltAtTheDefectPositions()
        {
            var created = new List<(int repeat, SignalTypes types)>();
            var signalQueue = new Mock<ISignalQueue>();
            signalQueue.As<IService>().Setup(q => q.ServiceType).Returns(ServiceType.SignalQueue);
            signalQueue.Setup(q => q.CreateSignal(It.IsAny<int>(), It.IsAny<int>(), It.IsAny<SignalTypes>()))
                .Returns((int repeat, int image, SignalTypes types) => { created.Add((repeat, types)); return Mock.Of<ISignal>(); });
            var rewinder = new Mock<IQLinkRewinderSettings>();
            rewinder.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.QLinkRewindSettings });
            var roll = new Mock<IRollSettings>();
            roll.As<ISettings>().Setup(s => s.Types).Returns(new[] { SettingsType.RollSettings });
            roll.Setup(s => s.ImagesPerLane).Returns(1);
            ServiceExtensions.Register(signalQueue.As<IService>().Object);
            ServiceExtensions.Settings.Add(rewinder.As<ISettings>().Object);
            ServiceExtensions.Settings.Add(roll.As<ISettings>().Object);
            try
            {
                var data = new RewinderDefectsData(2) { Maximum = 100, Position = 10 };
                data.Defects[1].Add(new LaneError(1, 40, InspectionDefectType.SevereDefect, 2));
                data.Defects[0].Add(new LaneError(0, 60, InspectionDefectType.Hole, 1) { Accepted = true });
                data.Defects[0].Add(new LaneError(0, 5, InspectionDefectType.SevereDefect, 1));

                new QLinkSignalQueue(10).PopulateQueue(data, 2);

                // The accepted defect gives no signal, the one behind the rewinder's position none to the queue.
                Assert.Equal(new[] { (40, SignalTypes.StopAndWaste | SignalTypes.SevereFlagged) }, created);
                signalQueue.Verify(q => q.Add(It.IsAny<ISignal>()), Times.Once);
            }
            finally
            {
                ServiceExtensions.Services.Unregister(signalQueue.As<IService>().Object);
                ServiceExtensions.Settings.Remove(rewinder.As<ISettings>().Object);
                ServiceExtensions.Settings.Remove(roll.As<ISettings>().Object);
            }
        }

        /// <summary>
        /// The production state service, here always in production.
        /// </summary>
        private class InProduction : IService, IQLinkProductionService
        {
            public ServiceType ServiceType => ServiceType.QLinkProductionService;
            public event Action<string> PreSetRollID = id => { };
            public event Action<IProductionState, IRollTicketInfo> StateChanged = (s, r) => { };
            public bool IsEnabled => true;
            public bool IsInProduction => true;
            public IProductionState CurrentState => null;
            public bool ChangeState(IRollTicketInfo prev) => false;
            public void RenameRoll(bool show, IRollInfoInput rollInfo, TubeContracts.Enums.QLink.QLinkRollInfoSelectionFlags flags) { }
            public bool TryGetRollIDByUserInput(out string rollID) => throw new NotSupportedException();
        }
    }
}
