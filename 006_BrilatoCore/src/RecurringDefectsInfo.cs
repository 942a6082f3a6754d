using TubeContracts.Inspection;

namespace Brilato.Core
{
    /// <summary>
    /// What the inspection of the last repeat found for the auto waste and the signals: whether
    /// the repeat has a defect and in which lanes. Fields, as the roll counter fills them by ref.
    /// </summary>
    public class RecurringDefectsInfo
    {
        public LaneType DefectiveLanes;

        public bool RepeatHasDefect;

        /// <summary>A repeat without defects (or not inspected) clears both.</summary>
        public void Reset()
        {
            DefectiveLanes = default;
            RepeatHasDefect = false;
        }
    }
}
