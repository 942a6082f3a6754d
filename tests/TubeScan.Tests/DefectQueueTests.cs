using System.Collections.Generic;
using System.Linq;
using JalbeNix.DefectQueue;
using JalbeNix.DefectQueue.Utils;
using TubeContracts.Enums;
using Xunit;

namespace TubeScan.Tests
{
    public class DefectQueueTests
    {
        private readonly Repeat[] m_Repeats = Enumerable.Range(0, 6).Select(i => new Repeat(i, i * 10)).ToArray();
        private readonly DefectSelection m_Selection;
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

            m_Selection.SelectOlderDefect(6);
            m_Selection.SelectOlderDefect(6);
            Assert.True(m_Repeats[3].IsSelected);
            Assert.True(m_Selection.NewerDefectAvailable);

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

            m_Selection.SelectPlacedDefect(6);

            Assert.Equal((48, DefectSelectionAction.ResultViewAfterPosition), m_Selected.Single());
            Assert.False(lastPlaced);
        }
    }
}
