/*
 * Waste zone spanning a range of positions and either a range of lanes or the whole web. It checks
 * whether a defect falls inside the zone and whether all of its lanes are user-disabled. It also
 * copies its lane data along with the base zone data.
 */
using System;
using System.Linq;
using TubeStorage.Binary;
using AuxiliaryFunctions.Extensions;

namespace TubeSystem.Objects {
    public class nqUserWasteZone : nqUserZone {

        #region Constructors
        public nqUserWasteZone() { }
        /// <summary>
        /// Lane bounds are inclusive indices, used by Ignore and Includes.
        /// </summary>
        public nqUserWasteZone(double startPosition, double stopPosition, int startLane, int stopLane) : base(startPosition, stopPosition) {
            LaneStart = startLane;
            LaneStop = stopLane;
        }
        /// <summary>
        /// Web zone: sets IsWebZone and leaves the lane bounds at their defaults.
        /// </summary>
        public nqUserWasteZone(double startPosition, double stopPosition) : base(startPosition, stopPosition) {
            IsWebZone = true;
        }
        #endregion

        #region Implementation of IBinaryAccess and IBinaryBase
        public override string ToString() {
            // CutOut is shown first through placeholder {5}; the other values follow argument
            // order.
            string text = String.Format("CutOut: {5}, IsWebZone: {0}, Start lane: {1}, Stop lane: {2}, Start repeat: {3}, Stop repeat: {4}.",
                                        IsWebZone, LaneStart, LaneStop, Start, Stop, CutOut);
            return text;
        }

        /// <summary>
        /// True only when every lane from LaneStart to LaneStop has lsUserDisabled. An empty range
        /// (LaneStart &gt; LaneStop) returns true. Lane values index laneStates directly, so they
        /// must lie within the array.
        /// </summary>
        public bool Ignore(nqLaneState[] laneStates) {
            bool retVal = true;
            for (int i = LaneStart; i <= LaneStop; i++) {
                if (!laneStates[i].HasFlag(nqLaneState.lsUserDisabled)) {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        public bool Includes(LaneError error) {
            // Both ranges are inclusive: a zone on lanes 2 to 4 and positions 10 to 20 includes an
            // error on lane 4 at position 20.
            return (error.Lane >= LaneStart && error.Lane <= LaneStop) && (error.DefectPosition >= Start && error.DefectPosition <= Stop);
        }

        public override void AssignFrom(IAssignable from) {
            base.AssignFrom(from);

            // base.AssignFrom runs first either way. Lane fields and CutOut are copied only when
            // the source is an nqUserWasteZone.
            nqUserWasteZone source = from as nqUserWasteZone;

            if (source != null) {
                LaneStart = source.LaneStart;
                LaneStop = source.LaneStop;
                CutOut = source.CutOut;
            }
        }
        #endregion
    }
}
