/*
 * Exercises the defect queue in three parts: DefectSelection stepping through the defects shown on
 * a strip of six repeats, DefectQueueService collecting the inspected repeats that have a defect,
 * and the rewound state of a Defect. The selection tests feed one display pass at a time through
 * Show and record every DefectSelected event as a repeat ID and action, so the asserted list shows
 * each selection step in order. The service test registers mocked inspection and license services
 * and unregisters them, together with the queue, in finally.
 */
using System.Collections.Generic;
using System.Linq;
using JalbeNix.DefectQueue;
using JalbeNix.DefectQueue.Utils;
using JalbeNix.ServiceRegistry;
using Moq;
using TubeContracts.Enums;
using Xunit;

namespace TubeScan.Tests
{
    public class DefectQueueTests
    {
        private readonly Repeat[] m_Repeats = Enumerable.Range(0, 6).Select(i => new Repeat(i, i * 10)).ToArray();
        private readonly DefectSelection m_Selection;
        /// <summary>
        /// Filled by the DefectSelected handler set up in the constructor; each element holds the
        /// selected repeat's ID and the action that selected it.
        /// </summary>
        private readonly List<(int ID, DefectSelectionAction Action)> m_Selected = new List<(int, DefectSelectionAction)>();

        public DefectQueueTests()
        {
            m_Selection = new DefectSelection(m_Repeats);
            m_Selection.DefectSelected += (r, a) => m_Selected.Add((r.ID, a));
        }

        /// <summary>
        /// One display pass: each (index, repeat ID, lines past the target) shows a defect.
        /// </summary>
        private void Show(params (int Index, int ID, long DistanceToTarget)[] defects)
        {
            // Reset comes first and ValidateIteration last, framing one pass; any repeat not named
            // in the pass gets ID -1.
            m_Selection.Reset();
            foreach (var repeat in m_Repeats)
            {
                repeat.ID = -1;
            }
            foreach (var d in defects)
            {
                m_Repeats[d.Index].ID = d.ID;
                m_Repeats[d.Index].DistanceToTarget = d.DistanceToTarget;
                m_Selection.FetchNewDefect(m_Repeats[d.Index]);
            }
            m_Selection.ValidateIteration();
        }

        [Fact]
        public void OlderNewerAndTeachStepThroughTheQueue()
        {
            Show((1, 50, -300), (3, 48, 100), (4, 47, 300));
            Assert.True(m_Selection.OlderDefectAvailable);
            Assert.False(m_Selection.NewerDefectAvailable);

            // The first step older selects ID 50, and the second selects ID 48 at index 3; ID 47
            // is never reached.
            m_Selection.SelectOlderDefect(6);
            m_Selection.SelectOlderDefect(6);
            Assert.True(m_Repeats[3].IsSelected);
            Assert.True(m_Selection.NewerDefectAvailable);

            // This step goes back to ID 50; Teach then raises a further event for the same ID with
            // the Teach action, and only index 1 ends up selected.
            m_Selection.SelectNewerDefect();
            m_Selection.Teach();

            Assert.Equal(new[] { (50, DefectSelectionAction.Manual), (48, DefectSelectionAction.Manual), (50, DefectSelectionAction.Manual), (50, DefectSelectionAction.Teach) }, m_Selected);
            Assert.Equal(new[] { false, true, false, false, false, false }, m_Repeats.Select(r => r.IsSelected));
        }

        [Fact]
        public void SelectionFollowsItsRepeatAlongTheStrip()
        {
            Show((1, 50, -300), (3, 48, 100));
            m_Selection.SelectOlderDefect(6);

            // The selected ID 50 now sits at index 2, and the selection moves with it instead of
            // staying at index 1.
            Show((2, 50, -200), (4, 48, 200));

            Assert.Same(m_Repeats[2], m_Selection.Current);
            Assert.False(m_Repeats[1].IsSelected);
            Assert.True(m_Repeats[2].IsSelected);
        }

        [Fact]
        public void MachineStopSelectsTheDefectPlacedAtTheTarget()
        {
            bool lastPlaced = false;
            m_Selection.LastDefectPlaced += () => lastPlaced = true;
            Show((1, 50, -300), (3, 48, 100), (4, 47, 300));

            // Of the three defects, ID 48 at distance 100 is the one chosen; it raises a single
            // event, and LastDefectPlaced is not raised.
            m_Selection.SelectPlacedDefect(6);

            Assert.Equal((48, DefectSelectionAction.ResultViewAfterPosition), m_Selected.Single());
            Assert.False(lastPlaced);
        }

        [Fact]
        public void TheServiceQueuesTheInspectedRepeatsWithADefect()
        {
            var inspection = new Mock<TubeContracts.Inspection.IInspectionService>();
            inspection.As<IService>().Setup(s => s.ServiceType).Returns(ServiceType.Inspection);
            var license = new Mock<Brilato.Licensing.ILicenseService>();
            license.As<IService>().Setup(s => s.ServiceType).Returns(ServiceType.License);
            var registered = new[] { (IService)inspection.Object, (IService)license.Object };
            foreach (var service in registered)
            {
                ServiceExtensions.Register(service);
            }
            var queue = new DefectQueueService();
            try
            {
                // Initialize is called only when the queue is not already initialized.
                if (!queue.Initialized)
                {
                    queue.Initialize();
                }
                Inspect(inspection, 5, true);
                Inspect(inspection, 6, false);
                Assert.Equal(new[] { (5, 5000L, 5200L) }, queue.GetDefects().Select(d => (d.RepeatID, d.ProcessedLines, d.SignalLine)));
                Assert.True(queue.InDefectQueue(5000));

                // The window marks a defect for removal; it leaves the queue when the next comes.
                queue.GetDefects()[0].Remove = true;
                // The defect marked for removal is dropped when repeat 7 is queued.
                Inspect(inspection, 7, true);
                Assert.Equal(new[] { 7 }, queue.GetDefects().Select(d => d.RepeatID));

                queue.ResetQueue();
                Assert.Empty(queue.GetDefects());
            }
            finally
            {
                queue.Unregister();
                foreach (var service in registered)
                {
                    service.Unregister();
                }
            }
        }

        [Fact]
        public void ADefectStaysRewoundWhenTheWebRunsForwardAgain()
        {
            var defect = new Defect(Repeat(5), new Mock<JalbeNix.ServiceRegistry.InspectionResult>().Object);

            defect.SetRewound(5300);
            Assert.False(defect.Rewound);
            defect.SetRewound(5100);
            defect.SetRewound(5300);

            Assert.True(defect.Rewound);
        }

        private static RegisteredRepeat Repeat(int index)
        {
            // The mocked RegisteredRepeat's properties are set directly: repeat n sits at line n *
            // 1000, and its signal line is 200 lines later.
            var repeat = new Mock<RegisteredRepeat>().Object;
            repeat.RepeatIndex = index;
            repeat.Line = index * 1000;
            repeat.SignalLine = index * 1000 + 200;
            return repeat;
        }

        private static void Inspect(Mock<TubeContracts.Inspection.IInspectionService> inspection, int index, bool defective)
        {
            var result = new Mock<JalbeNix.ServiceRegistry.InspectionResult>();
            result.Setup(r => r.IsDefective).Returns(defective);
            // Raising RepeatInspected on the mock delivers the repeat and its result to the
            // event's subscribers, which include the queue.
            inspection.Raise(i => i.RepeatInspected += null, Repeat(index), result.Object);
        }
    }
}
