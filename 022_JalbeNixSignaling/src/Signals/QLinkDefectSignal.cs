/*
 * Defect signal whose stop position is shifted by the rewinder sync offset minus the target
 * distance plus the QLink defect offset; it counts as disabled when none of its lanes is enabled
 * for QLink.
 */
namespace JalbeNix.Signaling.Signals
{
    using TubeContracts.Inspection;

    internal class QLinkDefectSignal : InspectionSignal
    {
        public QLinkDefectSignal(int repeat, int image)
            : base(repeat, image)
        {
            StopPosition += Settings.RewinderSyncOffsetRepeats - Settings.DistanceToTargetRepeats + Settings.QLinkDefectOffsetRepeats;
        }

        public override bool Disabled
        {
            get
            {
                return (LaneMask & (LaneType)Settings.EnabledQLinkSignalLanes) == LaneType.None;
            }
        }
    }
}
