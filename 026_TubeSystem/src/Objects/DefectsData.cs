/*
 * Keeps the roll map that inspection fills at the live position and the display polls. The add
 * methods, SetLaneEnabled, Clear, the counter snapshot and binary read/write all take m_Lock, so a
 * reader never sees a half-done change. Each lane change sets that lane's bit in one of four
 * update masks. GetUpdateMasks hands the masks out and zeroes them, so each change is reported
 * once. New entries are stamped with Position, which IncrementCurrentPositionAndMaximum advances
 * one repeat at a time.
 */
using System;
using System.IO;
using System.Linq;
using TubeContracts.Inspection;
using TubeStorage.Binary;
using TubeSystem.Objects.Bookmarks;
using TubeSystem.StateManager.Production;

namespace TubeSystem.Objects
{
    /// <summary>
    /// The roll map of one roll: per lane the defects, track events, waste and lane on/off ranges,
    /// the web waste, the bookmarks and the operator's workflow data, with the live position and the
    /// machine counters. Stored in binary form as type 1 (see nqRegisterKnownBinaryTubeScanTypes).
    /// </summary>
    public class DefectsData : IDefectsData, IBinaryAccess, IDefectsInfo
    {
        /// <summary>The least time between two live updates of a roll map; the roll map settings set it.</summary>
        public static int MinimumLiveUpdateIntervalInMilliseconds { get; set; } = 200;

        /// <summary>
        /// Passed to each list's constructor as its second argument, one value per kind of per-lane
        /// list.
        /// </summary>
        private const int DefectsBit = 0, TrackEventsBit = 1, LaneWasteBit = 2, LaneOffOnBit = 3;

        private readonly object m_Lock = new object();
        /// <summary>
        /// One bit per lane, set by the add methods and SetLaneEnabled. GetUpdateMasks zeroes them.
        /// Clear sets them to -1 (all bits), so every lane counts as changed after a clear.
        /// </summary>
        private long m_DefectsUpdateMask, m_TrackEventsUpdateMask, m_LaneWasteUpdateMask, m_LaneOffOnUpdateMask;

        public DefectsData() : this(0) { }

        public DefectsData(int lanes)
        {
            Lanes = lanes;
            // Each lane gets its own list instance; a shared instance would mix the lanes.
            Defects = Enumerable.Range(0, lanes).Select(_ => new nqListLaneError(100, DefectsBit)).ToArray();
            TrackEvents = Enumerable.Range(0, lanes).Select(_ => new nqListLaneError(100, TrackEventsBit)).ToArray();
            LaneWaste = Enumerable.Range(0, lanes).Select(_ => new nqListLaneWaste(100, LaneWasteBit)).ToArray();
            LaneOffOn = Enumerable.Range(0, lanes).Select(_ => new nqListLaneDisabled(100, LaneOffOnBit)).ToArray();
            Bookmarks = new nqDefectBookmarksData(this);
            Workflow = new DefectWorkflowData(lanes);
        }

        public int Lanes { get; private set; }

        /// <summary>The live repeat position.</summary>
        public double Position { get; set; }

        /// <summary>The highest repeat position recorded.</summary>
        public double Maximum { get; set; }

        public nqListLaneDisabled[] LaneOffOn { get; private set; }

        /// <summary>A bit per lane that was switched off at the repeat (inside one of its off ranges).</summary>
        public uint GetDisabledLanesMask(int repeat, int laneCount)
        {
            uint mask = 0;
            lock (m_Lock)
            {
                // Capped at 32 because the mask is a uint. With 40 lanes only lanes 0 to 31 are
                // checked, and the others never show as disabled.
                for (int lane = 0; lane < Math.Min(Math.Min(laneCount, Lanes), 32); lane++)
                {
                    // Start is inclusive and Stop exclusive. An open range has Stop =
                    // double.MaxValue, so it covers every repeat from its Start on.
                    if (LaneOffOn[lane].Any(r => r.Start <= repeat && repeat < r.Stop))
                        mask |= 1u << lane;
                }
            }
            return mask;
        }
        public nqListLaneError[] Defects { get; private set; }
        public nqListLaneError[] TrackEvents { get; private set; }
        public nqListLaneWaste[] LaneWaste { get; private set; }
        public nqListLaneWaste WebWaste { get; private set; } = new nqListLaneWaste(100, LaneWasteBit);
        public nqDefectBookmarksData Bookmarks { get; private set; }
        public CustomizableBookmarkList CustomBookmarks { get; private set; } = new CustomizableBookmarkList();
        public DefectWorkflowData Workflow { get; private set; }

        public bool MachineStopped { get; set; }
        public ProductionStateId CurrentProductionState { get; set; }
        public int ClearCounter { get; private set; }
        public int RepeatCounterTotal { get; set; }
        public int LabelCounterTotal { get; set; }
        public int GoodLabelCounterTotal { get; set; }
        public int DefectiveLabelCounterTotal { get; set; }
        public int GoodRepeatCounterTotal { get; set; }
        public int DefectiveRepeatCounterTotal { get; set; }

        /// <summary>Records a defect on a lane at the live position.</summary>
        public void AddInspectionDefectOnCurrentPosition(int lane, InspectionDefectType defectType, uint laneMask)
        {
            lock (m_Lock)
            {
                Defects[lane].Add(new LaneError(lane, Position, defectType, laneMask));
                m_DefectsUpdateMask |= 1L << lane;
            }
        }

        /// <summary>Records a defect not tied to a lane (feature) on a lane's track at the live position.</summary>
        public void AddTrackEventOnCurrentPosition(int lane, InspectionDefectType defectType, uint laneMask)
        {
            lock (m_Lock)
            {
                TrackEvents[lane].Add(new LaneError(lane, Position, defectType, laneMask));
                m_TrackEventsUpdateMask |= 1L << lane;
            }
        }

        /// <summary>Opens a waste range on a lane at the live position, or extends the open one.</summary>
        public void AddLaneWasteOnCurrentPosition(int lane)
        {
            lock (m_Lock)
            {
                AddWaste(LaneWaste[lane]);
                m_LaneWasteUpdateMask |= 1L << lane;
            }
        }

        public void AddWebWasteOnCurrentPosition()
        {
            // Web waste sets no update mask, so GetUpdateMasks never reports it.
            lock (m_Lock)
                AddWaste(WebWaste);
        }

        private void AddWaste(nqListLaneWaste list)
        {
            // An empty list gives null, which starts a new range.
            var last = list.LastOrDefault();
            // The last range is extended while the position is at most one repeat past its end.
            // With Stop 10, Position 11 passes (10 >= 10) and Stop becomes 11. Position 12.5 fails
            // (10 >= 11.5 is false) and opens a new range 12.5..12.5.
            if (last != null && last.Stop >= Position - 1)
                last.Stop = Position;
            else
                list.Add(new nqWasteStartStop { Start = Position, Stop = Position });
        }

        /// <summary>Turns a lane's inspection off (open range) or on (closes it) at the live position.</summary>
        public void SetLaneEnabled(int lane, bool enabled)
        {
            lock (m_Lock)
            {
                var last = LaneOffOn[lane].LastOrDefault();
                // A second off while a range is open adds nothing. An on with no open range
                // changes nothing, but the lane's bit is still set below.
                if (!enabled && (last == null || last.Stop != double.MaxValue))
                    LaneOffOn[lane].Add(new nqLaneDisabledStartStop { Start = Position, Stop = double.MaxValue });
                else if (enabled && last != null && last.Stop == double.MaxValue)
                    last.Stop = Position;
                m_LaneOffOnUpdateMask |= 1L << lane;
            }
        }

        public void IncrementCurrentPositionAndMaximum()
        {
            lock (m_Lock)
            {
                // Maximum only rises, so setting Position back by hand keeps the highest position
                // reached.
                Position++;
                Maximum = Math.Max(Maximum, Position);
            }
        }

        public void Clear()
        {
            lock (m_Lock)
            {
                foreach (var list in Defects) list.Clear();
                foreach (var list in TrackEvents) list.Clear();
                foreach (var list in LaneWaste) list.Clear();
                foreach (var list in LaneOffOn) list.Clear();
                WebWaste.Clear();
                Bookmarks.Clear();
                CustomBookmarks.Clear();
                Workflow.Clear();
                // ClearCounter rises on each clear, so a caller comparing it across
                // GetAllMachineCounters calls can tell that the map was emptied.
                Position = Maximum = 0;
                ClearCounter++;
                m_DefectsUpdateMask = m_TrackEventsUpdateMask = m_LaneWasteUpdateMask = m_LaneOffOnUpdateMask = -1;
            }
        }

        /// <summary>
        /// Copies all counters under one lock, so they form one consistent snapshot.
        /// </summary>
        public void GetAllMachineCounters(out bool machineStopped, out ProductionStateId aCurrentProductionState, out int aClearCounter, out double aPosition, out int aRepeatCounterTotal, out int aLabelCounterTotal,
           out int aGoodLabelCounterTotal, out int aDefectiveLabelCounterTotal, out int aGoodRepeatCounterTotal, out int aDefectiveRepeatCounterTotal)
        {
            lock (m_Lock)
            {
                machineStopped = MachineStopped;
                aCurrentProductionState = CurrentProductionState;
                aClearCounter = ClearCounter;
                aPosition = Position;
                aRepeatCounterTotal = RepeatCounterTotal;
                aLabelCounterTotal = LabelCounterTotal;
                aGoodLabelCounterTotal = GoodLabelCounterTotal;
                aDefectiveLabelCounterTotal = DefectiveLabelCounterTotal;
                aGoodRepeatCounterTotal = GoodRepeatCounterTotal;
                aDefectiveRepeatCounterTotal = DefectiveRepeatCounterTotal;
            }
        }

        /// <summary>Hands out the lanes changed since the last call (one bit per lane) and resets them.</summary>
        public void GetUpdateMasks(out long aDefectsUpdateMask, out long aTrackEventsUpdateMask, out long aLaneWasteUpdateMask, out long aLaneOffOnUpdateMask)
        {
            lock (m_Lock)
            {
                aDefectsUpdateMask = m_DefectsUpdateMask;
                aTrackEventsUpdateMask = m_TrackEventsUpdateMask;
                aLaneWasteUpdateMask = m_LaneWasteUpdateMask;
                aLaneOffOnUpdateMask = m_LaneOffOnUpdateMask;
                m_DefectsUpdateMask = m_TrackEventsUpdateMask = m_LaneWasteUpdateMask = m_LaneOffOnUpdateMask = 0;
            }
        }

        public int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
        {
            lock (m_Lock)
            {
                // The field order must match BinaryWrite exactly.
                Position = reader.ReadDouble();
                Maximum = reader.ReadDouble();
                Defects = io.BinaryRead(reader);
                TrackEvents = io.BinaryRead(reader);
                LaneWaste = io.BinaryRead(reader);
                LaneOffOn = io.BinaryRead(reader);
                WebWaste = io.BinaryRead(reader);
                // Rebuilt bound to this instance before reading its own record.
                Bookmarks = new nqDefectBookmarksData(this);
                ((IBinaryAccess)Bookmarks).BinaryRead(io, reader, 0);
                CustomBookmarks = io.BinaryRead(reader);
                Workflow = io.BinaryRead(reader);
                // The lane count is not stored; it comes from the length of the Defects array.
                Lanes = Defects.Length;
            }
            return -1;
        }

        public int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer)
        {
            lock (m_Lock)
            {
                // Only the position, maximum and lists are written. MachineStopped, the production
                // state, ClearCounter and the totals are not stored.
                writer.Write(Position);
                writer.Write(Maximum);
                io.BinaryWrite(writer, Defects);
                io.BinaryWrite(writer, TrackEvents);
                io.BinaryWrite(writer, LaneWaste);
                io.BinaryWrite(writer, LaneOffOn);
                io.BinaryWrite(writer, WebWaste);
                ((IBinaryAccess)Bookmarks).BinaryWrite(io, writer);
                io.BinaryWrite(writer, CustomBookmarks);
                io.BinaryWrite(writer, Workflow);
            }
            return -1;
        }

        public short Version { get => 0; set { } }

        public bool IsFixedSize => false;

        public int StorageSize => -1;
    }
}
