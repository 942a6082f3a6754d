/*
 * Waste range with a Start and Stop position and a CutOut flag. It can check whether the defect
 * next to the range's start was accepted, and can trim the range so it does not overlap user waste
 * zones on a given lane. It also stores itself in binary form, where CutOut is read only for
 * object versions above 0.
 */
using System;
using System.IO;
using System.Linq;
using TubeStorage.Binary;

namespace TubeSystem.Objects {

    public class nqWasteStartStop : IBinaryAccess {
        #region Implementation of IBinaryAccess and IBinaryBase

        public bool CutOut { get; set; } = false;

        public double Start;
        public double Stop;
        public virtual void AssignFrom(IAssignable from) {
            nqWasteStartStop source = (nqWasteStartStop)from;

            Start = source.Start;
            Stop = source.Stop;
        }

        /// <summary>
        /// Looks for the defect at Start + 1 when the list is inverted and at Start - 1 otherwise,
        /// using exact equality. Returns true only if such a defect exists and is accepted.
        /// </summary>
        public bool IsAccepted(nqListLaneError defects) {
            LaneError error = null;
            if (defects.IsInverted) {
                error = defects.FirstOrDefault(x => x.DefectPosition == (Start + 1));
            } else {
                error = defects.FirstOrDefault(x => x.DefectPosition == (Start - 1));
            }
            return error != null && error.Accepted;
        }

        /// <summary>
        /// Zones on other lanes are skipped; the rest are applied in array order, each working on
        /// the already trimmed range. Example: range 10 to 50 with zones 5 to 20 and 40 to 60 gives
        /// (20, 40). A zone lying strictly inside the range, with neither end in it, changes
        /// nothing.
        /// </summary>
        public (double begin,double end) GetExposedRange(nqUserWasteZone[] wastezones, int lane) {
            double begin = Start;
            double end = Stop;
            foreach(nqUserWasteZone item in wastezones) {
                // Ignore wastezone that are not on our lane.
                if(lane < item.LaneStart || lane > item.LaneStop) {
                    continue;
                }
                bool bin = begin >= item.Start && begin <= item.Stop;
                bool ein = end >= item.Start && end <= item.Stop;
                // When the range is fully covered, the result is (0, 0) and any further zones are
                // not looked at.
                if(bin && ein) {
                    // our whole range is inside a defect zone, so return an "empty" result.
                    begin = end = 0;
                    break;
                } else if(bin && !ein) {
                    // begin is inside a defect, so move it outside.
                    begin = Math.Max(begin, item.Stop);
                } else if(!bin && ein) {
                    // end is inside a defect, so move it outside.
                    end = Math.Min(end, item.Start);
                }
            }
            return (begin, end);
        }

        #endregion

        #region Implementation of IBinaryAccess and IBinaryBase
        public virtual int BinaryRead(IBinaryTypeIO io, BinaryReader reader, short aObjectVersion) {
            // Version 0 data has no CutOut byte, so CutOut keeps its default of false.
            if (aObjectVersion > 0) {
                CutOut = reader.ReadBoolean();
            }

            Start = reader.ReadDouble();
            Stop = reader.ReadDouble();
            return StorageSize;
        }

        public virtual int BinaryWrite(IBinaryTypeIO io, BinaryWriter writer) {
            // CutOut is always written first, whatever the Version value.
            writer.Write(CutOut);
            writer.Write(Start);
            writer.Write(Stop);
            return StorageSize;
        }

        public virtual bool IsFixedSize => true;

        /// <summary>
        /// Version 1 gives 16 + 1 = 17 bytes; any other version counts 16.
        /// </summary>
        public virtual int StorageSize => 2 * sizeof(double) + (Version == 1 ? sizeof(bool) : 0);

        public virtual short Version { get; set; } = 1;
        #endregion
    }
}
