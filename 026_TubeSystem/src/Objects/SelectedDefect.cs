using TubeContracts.Inspection;

namespace TubeSystem.Objects
{
    /// <summary>
    /// A defect (or track event) picked on the roll map. The defect file holds one entry per
    /// repeat, counted from 1 (entry 0 is the reference), so the entry of a pick is the repeat at
    /// its position.
    /// </summary>
    public class SelectedDefect : ISelectedDefect
    {
        public SelectedDefect() { }

        /// <param name="isDefect">true for a defect of a lane, false for an event of a feature track.</param>
        public SelectedDefect(LaneError error, bool isDefect)
        {
            Lane = error.Lane;
            DefectPosition = error.DefectPosition;
            DefectType = error.DefectType;
            if (isDefect)
                DefectStorageIndex = (int)error.DefectPosition;
            else
                EventStorageIndex = (int)error.DefectPosition;
        }

        public int Lane { get; }
        public double DefectPosition { get; }
        public InspectionDefectType DefectType { get; }
        public int DefectStorageIndex { get; }
        public int EventStorageIndex { get; }
    }
}
