using TubeContracts.QLink;

namespace TubeSystem.Workflow.NetCounters
{
    /// <summary>
    /// The RollNet-Counter interface.
    /// </summary>
    public interface IRollNetCounter : INetCounter
    {
        /// <summary>
        /// Length in metres of the good material on this roll.
        /// </summary>
        double GoodLength_m { get; }
        /// <summary>
        /// When true, labels passed with inspection switched off count as defects.
        /// </summary>
        bool InspectionOffAsDefect { get; set; }
        IRollTicket Roll { get; }
        long TotalLabels { get; }
        double TotalLength_m { get; }

        /// <summary>
        /// Update the inspection default lane-based counters.
        /// </summary>
        /// <param name="activeLanes"></param>
        /// <param name="inspectionOffAsDefect"></param>
        void UpdateInspectionCounters(int activeLanes, bool? inspectionOffAsDefect);

        /// <summary>
        /// Update the netto default counters.
        /// </summary>
        /// <param name="activeLanes"></param>
        void UpdateNettoCounters(int activeLanes);
        /// <summary>
        /// Applies counter values taken from a WebNetCountersSupport snapshot to this roll.
        /// </summary>
        void UpdateWorkflowCounters(WebNetCountersSupport newCounter);
    }
}
