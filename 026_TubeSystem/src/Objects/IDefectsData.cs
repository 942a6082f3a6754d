/*
 * Read-only view of defect data: per-lane disabled periods, defects, track events and waste, waste
 * across the whole web, and bookmarks. Machine counters and update masks are handed out through
 * out parameters.
 */
using TubeSystem.StateManager.Production;
using TubeSystem.Objects.Bookmarks;

namespace TubeSystem.Objects
{
    public interface IDefectsData
    {
        nqListLaneDisabled[] LaneOffOn { get; }
        nqListLaneError[] Defects { get; }
        nqListLaneError[] TrackEvents { get; }
        nqListLaneWaste[] LaneWaste { get; }
        nqListLaneWaste WebWaste { get; }
        nqDefectBookmarksData Bookmarks { get; }
        /// <summary>
        /// Delivers the stop flag, production state, clear counter, position and all repeat and
        /// label totals in a single call.
        /// </summary>
        void GetAllMachineCounters(out bool machineStopped, out ProductionStateId aCurrentProductionState, out int aClearCounter, out double aPosition, out int aRepeatCounterTotal, out int aLabelCounterTotal,
           out int aGoodLabelCounterTotal, out int aDefectiveLabelCounterTotal, out int aGoodRepeatCounterTotal, out int aDefectiveRepeatCounterTotal);
        void GetUpdateMasks(out long aDefectsUpdateMask, out long aTrackEventsUpdateMask, out long aLaneWasteUpdateMask, out long aLaneOffOnUpdateMask);
        CustomizableBookmarkList CustomBookmarks { get; }
    }
}
