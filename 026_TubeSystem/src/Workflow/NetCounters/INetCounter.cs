using System.Collections.ObjectModel;

namespace TubeSystem.Workflow.NetCounters
{
    /// <summary>
    /// Net counter interface.
    /// </summary>
    public interface INetCounter
    {
        /// <summary>
        /// One label counter per lane, observable so bound views see lanes added or removed.
        /// </summary>
        ObservableCollection<LaneLabelCounter> CountersPerLane { get; }
        /// <summary>
        /// Defect rate over the inspected labels; the range and base are set by the implementing
        /// class.
        /// </summary>
        double DefectRate { get; }
        string Description { get; }
        long InspectionDefectiveRepeatCounter { get; }
        long InspectionDisabledLabelCounter { get; }
        long InspectionDisabledRepeatCounter { get; }
        long InspectionGoodLabelCounter { get; }
        long InspectionGoodRepeatCounter { get; }
        /// <summary>
        /// Total repeats seen, whatever their inspection state.
        /// </summary>
        long TotalRepeatCounter { get; }
        long NettoLabelCounter { get; }
        long NettoRepeatCounter { get; }
        int RollNumber { get; }

        /// <summary>
        /// Get inspection label counter values for lane.
        /// </summary>
        /// <param name="lane">Lane number. For lane count 1 there will be -1 or -2 for regular and overall inspection counters.</param>
        /// <returns></returns>
        long GetInspectionLabelCounter(int lane);

        /// <summary>
        /// Lane indexing follows the same convention as GetInspectionLabelCounter, with negative
        /// values meaning the totals.
        /// </summary>
        long GetNettoLabelCounter(int lane);
        /// <summary>
        /// Sets the inspection counter of one lane; a negative lane addresses the total counters.
        /// </summary>
        void SetInspectionCounter(long value, int lane);

        /// <summary>
        /// Current netto counter for a lane. Negative lane index designates the total
        /// counters and lane objects.
        /// </summary>
        /// <param name="value">New netto counter value.</param>
        /// <param name="lane">Lane designation or negative index for total counters.</param>
        void SetNettoCounter(long value, int lane);
        /// <summary>
        /// Sets the overall netto label total only, without touching per-lane values.
        /// </summary>
        void SetNettoLabelCounter(long value);
        void SetNettoRepeatCounter(long value);
        /// <summary>
        /// Call after the lane collection changes so each lane counter keeps the right index.
        /// </summary>
        void UpdateLaneCounterIndices();
        void Reset();
    }
}
