/*
 * Typed binary lists of position ranges, one per entry type, each reporting its own concrete
 * FullType. Each list implements InvertEntries, which mirrors every entry's positions around
 * maximum and then reverses the list order. Some lists clamp entries into 0..maximum before
 * mirroring, the lane-error list lets each entry invert itself, and the user waste zone list also
 * mirrors lane indices.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using TubeStorage.Binary.BaseGenericClasses;
using TubeStorage.Binary;
using System.Runtime;
using AuxiliaryFunctions;

namespace TubeSystem.Objects
{
    public class nqListOffOn : BinaryList<nqOffOn>
    {
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListOffOn() : base() { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        protected nqListOffOn(int capacity) : base(capacity) { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListOffOn(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

        /// <summary>
        /// Reports the concrete list type rather than the generic base; every list class below
        /// overrides it the same way.
        /// </summary>
        public override Type FullType { get { return typeof(nqListOffOn); } }

        /// <summary>
        /// Mirrors each Off/On pair around maximum and swaps the ends so the pair stays ordered. On
        /// is clamped to maximum and Off to zero first, so an open On of double.MaxValue gives a
        /// finite result. With maximum 100, {Off 10, On 30} becomes {Off 70, On 90}, and {Off 0, On
        /// double.MaxValue} becomes {Off 0, On 100}.
        /// </summary>
        public override void InvertEntries(double maximum, int lanes)
        {
            foreach (nqOffOn listEntry in this)
            {
                // temp keeps the clamped old On because On is overwritten before Off is computed
                // from it.
                double temp = listEntry.On > maximum ? maximum : listEntry.On;

                listEntry.On = maximum - (listEntry.Off < 0 ? 0 : listEntry.Off);
                listEntry.Off = maximum - temp;
            }

            // Mirroring turns ascending positions into descending ones, so reversing puts a list
            // that was sorted by position back in ascending order.
            Reverse();
        }
    }

    [Serializable, CollectionDataContract]
    public class nqListLaneDisabled : BinaryList<nqLaneDisabledStartStop>
    {
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListLaneDisabled() : base() { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        protected nqListLaneDisabled(int capacity) : base(capacity) { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListLaneDisabled(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

        public override Type FullType { get { return typeof(nqListLaneDisabled); } }

        /// <summary>
        /// Same mirror as the on/off list but without clamping: with maximum 100, {Start 20, Stop
        /// 35} becomes {Start 65, Stop 80}.
        /// </summary>
        public override void InvertEntries(double maximum, int lanes)
        {
            foreach (nqLaneDisabledStartStop listEntry in this)
            {
                double temp = listEntry.Stop;

                listEntry.Stop = maximum - listEntry.Start;
                listEntry.Start = maximum - temp;
            }

            Reverse();
        }
    }

    public class nqListLaneWaste : BinaryList<nqWasteStartStop>
    {
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListLaneWaste() : base() { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        protected nqListLaneWaste(int capacity) : base(capacity) { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListLaneWaste(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

        /// <summary>
        /// Returns the first entry found by the list's Find whose range contains position, with
        /// both ends counted as inside. For example, position 5 matches {Start 5, Stop 9}.
        /// </summary>
        public nqWasteStartStop IsWaste(double position)
        {
            return Find(x => x.Start <= position && position <= x.Stop);
        }

        public override Type FullType { get { return typeof(nqListLaneWaste); } }

        public override void InvertEntries(double maximum, int lanes)
        {
            foreach (nqWasteStartStop listEntry in this)
            {
                // Stop is clamped to maximum and Start to zero before mirroring, so with maximum
                // 100 the entry {Start -3, Stop 120} becomes {Start 0, Stop 100}.
                double temp = listEntry.Stop > maximum ? maximum : listEntry.Stop;

                listEntry.Stop = maximum - (listEntry.Start < 0 ? 0 : listEntry.Start);
                listEntry.Start = maximum - temp;
            }

            Reverse();
        }
    }

    [Serializable, CollectionDataContract]
    public class nqListLaneError : BinaryList<LaneError>
    {
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListLaneError() : base() { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        protected nqListLaneError(int capacity) : base(capacity) { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListLaneError(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

        /// <summary>
        /// Only InvertEntries changes this, toggling it on each call, so it starts false and is
        /// true after an odd number of inversions.
        /// </summary>
        public bool IsInverted { get; private set; } = false;

        public override Type FullType { get { return typeof(nqListLaneError); } }

        public override void InvertEntries(double maximum, int lanes)
        {
            foreach (LaneError listEntry in this)
            {
                // Each LaneError mirrors itself through its own Invert, which also receives the
                // lane count.
                listEntry.Invert(maximum, lanes);
            }

            Reverse();

            IsInverted = !IsInverted;
        }
    }

    [Serializable, CollectionDataContract]
    public class nqListUserWasteZone : BinaryList<nqUserWasteZone>
    {
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListUserWasteZone() : base() { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListUserWasteZone(int capacity) : base(capacity) { }

        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public nqListUserWasteZone(int capacity, int remoteUpdateBit) : base(capacity, remoteUpdateBit) { }

        public override Type FullType { get { return typeof(nqListUserWasteZone); } }

        /// <summary>
        /// Mirrors positions like the disabled-lane list and also mirrors lane indices. With lanes
        /// 8, the lane span 1..3 maps to 6..4, which Min and Max reorder to LaneStart 4, LaneStop
        /// 6.
        /// </summary>
        public override void InvertEntries(double maximum, int lanes)
        {
            foreach (nqUserWasteZone listEntry in this)
            {
                double temp = listEntry.Stop;
                listEntry.Stop = maximum - listEntry.Start;
                listEntry.Start = maximum - temp;

                var start = lanes - listEntry.LaneStart - 1;
                var stop = lanes - listEntry.LaneStop - 1;

                listEntry.LaneStart = Math.Min(start, stop);
                listEntry.LaneStop = Math.Max(start, stop);
            }

            Reverse();
        }
    }
}
