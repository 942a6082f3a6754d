using System.Collections.Generic;
using System.Linq;
using TubeSystem.Objects;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    /// The defects of a recorded roll as the rewinder works it off: the roll map of the roll with
    /// the feature defects (track events) beside the lane defects.
    /// </summary>
    public class RewinderDefectsData : DefectsData
    {
        public RewinderDefectsData(int lanes) : base(lanes)
        {
        }

        /// <summary>The feature defects of a lane that the operator has not accepted.</summary>
        public IEnumerable<LaneError> GetAllFeatureDefectsFromLane(int lane) => TrackEvents[lane].Where(p => !p.Accepted);
    }

    public static class RewinderDefectsDataExtensions
    {
        /// <summary>The defects recorded in one lane.</summary>
        public static nqListLaneError GetAllDefectsFromLane(this nqListLaneError[] defects, int lane) => defects[lane];
    }
}
