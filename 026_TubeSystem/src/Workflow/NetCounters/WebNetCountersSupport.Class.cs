/*
 * Carries the repeat counters of the running roll from the inspection to the workflow and stores
 * them in binary form. The shared CommunicationInstance is a LaneNetCountersSupport, so its binary
 * reads and writes also carry the label arrays of each lane. RaiseChanged passes the instance to
 * each handler of WebNetCountersChanged.
 */
using System.IO;
using TubeStorage.Binary;

namespace TubeSystem.Workflow.NetCounters
{
    /// <summary>
    /// The web counters of the running roll as the inspection hands them to the workflow
    /// (CommunicationInstance); WebNetCountersChanged tells the order service to take them over.
    /// </summary>
    public class WebNetCountersSupport : IBinaryAccess
    {
        public static WebNetCountersSupport CommunicationInstance { get; } = new LaneNetCountersSupport();

        /// <summary>
        /// Starts with an empty handler, so RaiseChanged needs no null check.
        /// </summary>
        public event WebNetCountersSupportChangetFromClientDlg WebNetCountersChanged = c => { };

        public long RepeatCounter { get; set; }
        public long DefectiveRepeatCounter { get; set; }
        public long InspectionDisabledRepeatCounter { get; set; }

        /// <summary>The roll the counters belong to.</summary>
        public TubeContracts.Inspection.IRollTicketInfo RollInfo { get; set; }

        /// <summary>Tells the listeners that the counters were changed.</summary>
        public void RaiseChanged() => WebNetCountersChanged(this);

        public virtual void Clear()
        {
            RepeatCounter = DefectiveRepeatCounter = InspectionDisabledRepeatCounter = 0;
        }

        /// <summary>
        /// Reads the three counters in the order BinaryWrite writes them, so the two methods must
        /// change together.
        /// </summary>
        public virtual int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            RepeatCounter = reader.ReadInt64();
            DefectiveRepeatCounter = reader.ReadInt64();
            InspectionDisabledRepeatCounter = reader.ReadInt64();
            return -1;
        }

        public virtual int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            writer.Write(RepeatCounter);
            writer.Write(DefectiveRepeatCounter);
            writer.Write(InspectionDisabledRepeatCounter);
            return -1;
        }

        /// <summary>
        /// Always 0; assigning a version has no effect.
        /// </summary>
        public short Version { get => 0; set { } }

        public bool IsFixedSize => false;

        public int StorageSize => -1;
    }

    /// <summary>
    /// The web counters with the good and defective labels of each lane.
    /// </summary>
    public class LaneNetCountersSupport : WebNetCountersSupport
    {
        /// <summary>
        /// After Clear and BinaryRead both arrays have the same length. BinaryWrite depends on
        /// this, since it writes DefectiveLabels using the length of GoodLabels.
        /// </summary>
        public long[] GoodLabels { get; private set; } = new long[0];
        public long[] DefectiveLabels { get; private set; } = new long[0];

        public override void Clear()
        {
            base.Clear();
            // New arrays of the old length: the number of lanes is kept and every count is set to
            // zero.
            GoodLabels = new long[GoodLabels.Length];
            DefectiveLabels = new long[DefectiveLabels.Length];
        }

        public override int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            base.BinaryRead(io, reader, aObjectVersion);
            // The lane count comes before the pairs, and each lane's good and defective counts are
            // interleaved. Example: 2 lanes take 3 × 8 + 4 + 2 × 2 × 8 = 60 bytes.
            var lanes = reader.ReadInt32();
            GoodLabels = new long[lanes];
            DefectiveLabels = new long[lanes];
            for (int i = 0; i < lanes; i++)
            {
                GoodLabels[i] = reader.ReadInt64();
                DefectiveLabels[i] = reader.ReadInt64();
            }
            return -1;
        }

        public override int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            base.BinaryWrite(io, writer);
            writer.Write(GoodLabels.Length);
            for (int i = 0; i < GoodLabels.Length; i++)
            {
                writer.Write(GoodLabels[i]);
                writer.Write(DefectiveLabels[i]);
            }
            return -1;
        }
    }
}
