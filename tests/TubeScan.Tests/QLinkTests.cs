using System;
using JalbeNix.QLink;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;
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
