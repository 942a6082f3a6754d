/*
 * Counts repeats and labels for single rolls and for whole orders. NetCounter holds the totals and
 * a list of lane counters that grows whenever a lane index is read or set. A negative lane index
 * selects the total instead. RollNetCounter takes its counts from a roll ticket or from live web
 * counters. OrderNetCounter adds up the counters of many rolls. Label counts are repeat counts
 * multiplied by the number of active lanes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.NetCounters
{
    /// <summary>The inspection and netto label counts of one lane.</summary>
    public class LaneLabelCounter
    {
        public int Lane { get; set; }
        public long InspectionLabelCounter { get; set; }
        public long NettoLabelCounter { get; set; }
    }

    /// <summary>
    /// Repeat and label counters, per lane and in total. A negative lane addresses the totals.
    /// </summary>
    public class NetCounter : INetCounter
    {
        /// <summary>
        /// Lane() appends entries here so that any lane asked for exists, and each entry's Lane
        /// equals its position in the list.
        /// </summary>
        public ObservableCollection<LaneLabelCounter> CountersPerLane { get; } = new ObservableCollection<LaneLabelCounter>();
        public string Description { get; set; } = string.Empty;
        public long InspectionDefectiveRepeatCounter { get; set; }
        public long InspectionDisabledLabelCounter { get; set; }
        public long InspectionDisabledRepeatCounter { get; set; }
        public long InspectionGoodLabelCounter { get; set; }
        public long InspectionGoodRepeatCounter { get; set; }
        public long TotalRepeatCounter { get; set; }
        public long NettoLabelCounter { get; set; }
        public long NettoRepeatCounter { get; set; }
        public int RollNumber { get; set; }

        /// <summary>Defective repeats in percent of the repeats seen.</summary>
        public double DefectRate => TotalRepeatCounter == 0 ? 0 : InspectionDefectiveRepeatCounter * 100.0 / TotalRepeatCounter;

        /// <summary>
        /// With a negative lane this returns the good-label total, not a sum over the lanes;
        /// reading a lane that does not exist yet adds it with zero counts.
        /// </summary>
        public long GetInspectionLabelCounter(int lane) => lane < 0 ? InspectionGoodLabelCounter : Lane(lane).InspectionLabelCounter;

        public long GetNettoLabelCounter(int lane) => lane < 0 ? NettoLabelCounter : Lane(lane).NettoLabelCounter;

        /// <summary>
        /// Setting a lane leaves the total untouched, and setting the total leaves the lanes
        /// untouched.
        /// </summary>
        public void SetInspectionCounter(long value, int lane)
        {
            if (lane < 0)
                InspectionGoodLabelCounter = value;
            else
                Lane(lane).InspectionLabelCounter = value;
        }

        public void SetNettoCounter(long value, int lane)
        {
            if (lane < 0)
                NettoLabelCounter = value;
            else
                Lane(lane).NettoLabelCounter = value;
        }

        public void SetNettoLabelCounter(long value) => NettoLabelCounter = value;

        public void SetNettoRepeatCounter(long value) => NettoRepeatCounter = value;

        /// <summary>
        /// Renumbers the entries after the list was reordered or entries were removed, so that Lane
        /// matches the position again.
        /// </summary>
        public void UpdateLaneCounterIndices()
        {
            for (int i = 0; i < CountersPerLane.Count; i++)
                CountersPerLane[i].Lane = i;
        }

        /// <summary>
        /// Sets every count to zero but keeps the lane entries, RollNumber and Description.
        /// </summary>
        public virtual void Reset()
        {
            foreach (var lane in CountersPerLane)
                lane.InspectionLabelCounter = lane.NettoLabelCounter = 0;
            InspectionDefectiveRepeatCounter = InspectionDisabledLabelCounter = InspectionDisabledRepeatCounter = 0;
            InspectionGoodLabelCounter = InspectionGoodRepeatCounter = TotalRepeatCounter = NettoLabelCounter = NettoRepeatCounter = 0;
        }

        private LaneLabelCounter Lane(int lane)
        {
            // Example: with an empty list, lane 2 adds entries for lanes 0, 1 and 2 and returns
            // the last one.
            while (CountersPerLane.Count <= lane)
                CountersPerLane.Add(new LaneLabelCounter { Lane = CountersPerLane.Count });
            return CountersPerLane[lane];
        }
    }

    /// <summary>The counters of one roll, taken from its ticket.</summary>
    public class RollNetCounter : NetCounter, IRollNetCounter
    {
        public RollNetCounter(TubeContracts.QLink.IRollTicket roll)
        {
            Roll = roll;
            RollNumber = roll.RollNumber;
            Description = roll.RollID;
            InspectionOffAsDefect = roll.CountNotInsepctedAsBad;
            // Without a repeat configuration on the ticket there are 0 active lanes, so the label
            // counts start at zero while the repeat counts are taken over.
            UpdateInspectionCounters(roll.RepeatConfig?.LaneCount ?? 0, null);
        }

        public TubeContracts.QLink.IRollTicket Roll { get; }

        public bool InspectionOffAsDefect { get; set; }

        public long TotalLabels => TotalRepeatCounter * Roll.RepeatConfig.LaneCount;

        public double TotalLength_m => Roll.TotalLength_m;

        public double GoodLength_m => Roll.ToLength_m(InspectionGoodRepeatCounter);

        /// <summary>Takes the counts from the ticket; inspection-off repeats count as defective if so set.</summary>
        public void UpdateInspectionCounters(int activeLanes, bool? inspectionOffAsDefect)
        {
            // A null argument keeps the current setting.
            if (inspectionOffAsDefect.HasValue)
                InspectionOffAsDefect = inspectionOffAsDefect.Value;
            TotalRepeatCounter = Roll.RepeatCounter;
            InspectionDisabledRepeatCounter = Roll.InspectionOffCounter;
            // Example: 100 repeats, 5 defective, 10 inspection-off. Counted as defective, that
            // gives 15 defective and 100 - 15 = 85 good. Not counted, it gives 5 defective and 100
            // - 5 - 10 = 85 good. The setting changes only the defective count.
            InspectionDefectiveRepeatCounter = Roll.DefectCounter + (InspectionOffAsDefect ? Roll.InspectionOffCounter : 0);
            // The clamp keeps the good count at 0 when the ticket's defect and off counts exceed
            // its repeats.
            InspectionGoodRepeatCounter = System.Math.Max(0, TotalRepeatCounter - InspectionDefectiveRepeatCounter - (InspectionOffAsDefect ? 0 : InspectionDisabledRepeatCounter));
            // With 4 active lanes the example above gives 340 good and 40 disabled labels.
            InspectionGoodLabelCounter = InspectionGoodRepeatCounter * activeLanes;
            InspectionDisabledLabelCounter = InspectionDisabledRepeatCounter * activeLanes;
        }

        /// <summary>
        /// The netto counts follow the good inspection count, so UpdateInspectionCounters must run
        /// first for them to be current.
        /// </summary>
        public void UpdateNettoCounters(int activeLanes)
        {
            NettoRepeatCounter = InspectionGoodRepeatCounter;
            NettoLabelCounter = InspectionGoodRepeatCounter * activeLanes;
        }

        /// <summary>
        /// Inspection-off repeats are subtracted from the good ones whatever InspectionOffAsDefect
        /// says, and the label counters keep their old values.
        /// </summary>
        public void UpdateWorkflowCounters(WebNetCountersSupport newCounter)
        {
            TotalRepeatCounter = newCounter.RepeatCounter;
            InspectionDefectiveRepeatCounter = newCounter.DefectiveRepeatCounter;
            InspectionDisabledRepeatCounter = newCounter.InspectionDisabledRepeatCounter;
            InspectionGoodRepeatCounter = System.Math.Max(0, TotalRepeatCounter - InspectionDefectiveRepeatCounter - InspectionDisabledRepeatCounter);
        }
    }

    /// <summary>The counters of an order: the sums over its rolls.</summary>
    public class OrderNetCounter : NetCounter
    {
        public void Sum(System.Collections.Generic.IEnumerable<RollNetCounter> rolls)
        {
            // The rolls are listed once for all eight sums; an empty sequence sets every sum to
            // zero, and the lane entries are not summed.
            var list = rolls.ToList();
            TotalRepeatCounter = list.Sum(r => r.TotalRepeatCounter);
            InspectionDefectiveRepeatCounter = list.Sum(r => r.InspectionDefectiveRepeatCounter);
            InspectionDisabledRepeatCounter = list.Sum(r => r.InspectionDisabledRepeatCounter);
            InspectionGoodRepeatCounter = list.Sum(r => r.InspectionGoodRepeatCounter);
            InspectionGoodLabelCounter = list.Sum(r => r.InspectionGoodLabelCounter);
            InspectionDisabledLabelCounter = list.Sum(r => r.InspectionDisabledLabelCounter);
            NettoRepeatCounter = list.Sum(r => r.NettoRepeatCounter);
            NettoLabelCounter = list.Sum(r => r.NettoLabelCounter);
        }
    }
}
