using System;
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace JalbeNix.DefectQueue.Utils
{
    /// <summary>
    /// Selection of one defect on the queue strip. The strip is refilled on every update: Reset,
    /// then FetchNewDefect for each element that shows a defect, then ValidateIteration. The
    /// selection follows the repeat ID, because the defect moves from element to element as the
    /// web runs. Lower element indexes are newer repeats, higher ones older.
    /// </summary>
    internal class DefectSelection
    {
        private readonly Repeat[] m_Repeats;
        private readonly List<Repeat> m_Defects = new List<Repeat>();
        private int m_SelectedID = -1;

        public DefectSelection(Repeat[] repeats)
        {
            m_Repeats = repeats;
        }

        public event Action<Repeat, DefectSelectionAction> DefectSelected = (r, a) => { };

        /// <summary>
        /// Raised when the defect placed at the target is the newest one left to place.
        /// </summary>
        public event Action LastDefectPlaced = () => { };

        public Repeat Current { get; private set; }

        public bool OlderDefectAvailable { get; private set; }

        public bool NewerDefectAvailable { get; private set; }

        /// <summary>
        /// A machine stop selects the placed defect only while the operator has selected none.
        /// </summary>
        public bool CanSelectOnMachineStop => m_SelectedID < 0;

        /// <summary>
        /// Starts a new pass over the strip; the selected repeat ID is kept.
        /// </summary>
        public void Reset()
        {
            m_Defects.Clear();
            Current = null;
        }

        public void FetchNewDefect(Repeat repeat)
        {
            m_Defects.Add(repeat);
            if (repeat.ID == m_SelectedID)
            {
                Current = repeat;
            }
        }

        /// <summary>
        /// Ends a pass: a selected defect no longer on the strip is dropped, the elements show
        /// the selection and the older/newer flags are updated.
        /// </summary>
        public void ValidateIteration()
        {
            if (Current == null)
            {
                m_SelectedID = -1;
            }
            Update();
        }

        public void Select(Repeat repeat, DefectSelectionAction action)
        {
            m_SelectedID = repeat.ID;
            Current = repeat;
            Update();
            DefectSelected(repeat, action);
        }

        public void SelectOlderDefect(int elementCount)
        {
            int from = Current?.Index ?? -1;
            Repeat older = m_Defects.Where(r => r.Index > from && r.Index < elementCount).OrderBy(r => r.Index).FirstOrDefault();
            if (older != null)
            {
                Select(older, DefectSelectionAction.Manual);
            }
        }

        public void SelectNewerDefect()
        {
            int from = Current?.Index ?? int.MaxValue;
            Repeat newer = m_Defects.Where(r => r.Index < from).OrderByDescending(r => r.Index).FirstOrDefault();
            if (newer != null)
            {
                Select(newer, DefectSelectionAction.Manual);
            }
        }

        public void Teach()
        {
            if (Current != null)
            {
                DefectSelected(Current, DefectSelectionAction.Teach);
            }
        }

        /// <summary>
        /// Selects the defect that has reached the target most recently (the smallest distance
        /// past it) among the shown elements; skipped defects are not placed.
        /// </summary>
        public void SelectPlacedDefect(int elementCount)
        {
            Repeat placed = m_Defects.Where(r => r.Index < elementCount && !r.Skipped && r.DistanceToTarget >= 0)
                .OrderBy(r => r.DistanceToTarget).FirstOrDefault();
            if (placed == null)
            {
                return;
            }
            Select(placed, DefectSelectionAction.ResultViewAfterPosition);
            if (NextToBePlaced() == null)
            {
                LastDefectPlaced();
            }
        }

        /// <summary>
        /// Marks the selected defect as skipped (accepted by the operator).
        /// </summary>
        public void Skip(int controlHeight, List<IDefect> defects)
        {
            if (Current != null)
            {
                MarkSkipped(Current.ID, defects);
                Current.Skip(true, controlHeight);
            }
        }

        /// <summary>
        /// Marks the defect that reaches the target next as skipped, so it is not placed.
        /// </summary>
        public void SkipNextDefectToBePlaced(List<IDefect> defects)
        {
            Repeat next = NextToBePlaced();
            if (next != null)
            {
                MarkSkipped(next.ID, defects);
            }
        }

        /// <summary>
        /// Drops the selection; true when there was one.
        /// </summary>
        public bool UnselectRepeats()
        {
            bool wasSelected = m_SelectedID >= 0;
            m_SelectedID = -1;
            Current = null;
            Update();
            return wasSelected;
        }

        private Repeat NextToBePlaced()
        {
            return m_Defects.Where(r => !r.Skipped && r.DistanceToTarget < 0).OrderByDescending(r => r.DistanceToTarget).FirstOrDefault();
        }

        private static void MarkSkipped(int repeatID, List<IDefect> defects)
        {
            foreach (IDefect defect in defects.ToArray())
            {
                if (defect != null && defect.RepeatID == repeatID)
                {
                    defect.Skipped = true;
                }
            }
        }

        private void Update()
        {
            foreach (Repeat repeat in m_Repeats)
            {
                repeat.IsSelected = repeat == Current;
            }
            OlderDefectAvailable = m_Defects.Any(r => r.Index > (Current?.Index ?? -1));
            NewerDefectAvailable = Current != null && m_Defects.Any(r => r.Index < Current.Index);
        }
    }
}
