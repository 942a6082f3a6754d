/*
 * Extension helpers for lane arrays. They map a camera-pixel span onto the range of lane indexes
 * it touches and turn that range into a bit mask. They read outer boundaries in camera, screen and
 * millimetre units, copy lanes into immutable snapshots, and compare two lane sets to tell whether
 * lanes moved, moved as a block, or had their outer edges change. GetLaneMask relies on
 * GetLaneRange, which relies on the private Calculate scan, and that range logic expects lanes
 * ordered by ascending LeftCam.
 */
using System.Drawing;
using TubeContracts.Inspection;
using System.Linq;
using System;

namespace JalbeNix.Lanes
{
    public static class LaneServiceExtensions
    {
        /// <summary>
        /// Resolves the span to array positions, falls back to the first or last lane when the span
        /// overruns the lanes or hits none, then converts positions to lane Index values and orders
        /// them. Example: lanes at [0,100), [100,200) and [200,300) with Index 0, 1 and 2, given
        /// left 150 and right 250, hit positions 1 and 2, so laneMin is 1 and laneMax is 2. An
        /// empty array throws at me[0].
        /// </summary>
        public static void GetLaneRange(this ILane[] me, int left, int right, out int laneMin, out int laneMax)
        {
            Calculate(left, right, me, out var first, out var last);

            if (left < me[0].LeftCam || first == int.MaxValue)
                first = 0;
            if (right > me[me.Length - 1].RightCam || last == int.MinValue)
                last = me.Length - 1;

            first = me[first].Index;
            last = me[last].Index;

            // The Index of the first hit lane can be larger than that of the last one, so the pair
            // is put in ascending order.
            if (first < last)
            {
                laneMin = first;
                laneMax = last;
            }
            else
            {
                laneMin = last;
                laneMax = first;
            }
        }

        /// <summary>
        /// Sets every bit from min to max inclusive, so the range 1..2 yields binary 110, that is
        /// 6.
        /// </summary>
        public static uint GetLaneMask(this ILane[] me, int left, int right)
        {
            GetLaneRange(me, left, right, out var min, out var max);
            var ret = 0;

            for (var i = min; i <= max; i++)
                ret |= 1 << i;

            return (uint)ret;
        }

        public static uint GetLaneMask(this ILane[] me, Rectangle rect)
        {
            return me.GetLaneMask(rect.Left, rect.Right);
        }

        /// <summary>
        /// Bit n is set for each disabled lane of Index n.
        /// </summary>
        public static uint GetDisabledLanesMask(this ILane[] me)
        {
            return me.Where(l => !l.Enabled).Aggregate(0u, (mask, l) => mask | 1u << l.Index);
        }

        /// <summary>
        /// Takes the first lane in array order rather than the smallest LeftCam, and on an empty
        /// array First throws InvalidOperationException.
        /// </summary>
        public static int GetLeftLaneBoundary(this ILane[] me)
        {
            return me.First().LeftCam;
        }

        /// <summary>
        /// Matches by Index, not by position, and returns null when no lane has that Index.
        /// </summary>
        public static ILane GetIndexLane(this ILane[] me, int idx)
        {
            return me.FirstOrDefault(x => x.Index == idx);
        }

        public static int GetRightLaneBoundary(this ILane[] me)
        {
            return me.Last().RightCam;
        }

        /// <summary>
        /// The millimetre boundaries depend on array order through First and Last.
        /// </summary>
        public static double GetLeftLaneBoundary(this IWebLane[] me)
        {
            return me.First().LeftMM;
        }

        public static double GetRightLaneBoundary(this IWebLane[] me)
        {
            return me.Last().RightMM;
        }
        /// <summary>
        /// The inspection and screen boundaries scan all lanes with Min and Max, so they do not
        /// depend on array order.
        /// </summary>
        public static int GetLeftInspectionLaneBoundary(this IWebLane[] me)
        {
            return me.Min(x => x.LeftCam);
        }

        public static int GetRightInspectionLaneBoundary(this IWebLane[] me)
        {
            return me.Max(x => x.RightCam);
        }
        public static int GetLeftScreenLaneBoundary(this IWebLane[] me)
        {
            return me.Min(x => x.LeftScreen);
        }

        public static int GetRightScreenLaneBoundary(this IWebLane[] me)
        {
            return me.Max(x => x.RightScreen);
        }


        /// <summary>
        /// Each lane's values are copied into a SnapshotLane, so the result keeps this moment's
        /// values even if the live lanes change later.
        /// </summary>
        public static IWebLane[] GetSnapshot(this IWebLane[] me)
        {
            if (me == null) throw new ArgumentNullException(nameof(me));
            var ret = new IWebLane[me.Length];
            for (var i = 0; i < me.Length; i++)
            {
                ret[i] = new SnapshotLane(me[i]);
            }
            return ret;
        }

        /// <summary>
        /// Returns the first lane's width when every lane is within 0.05 of it, and NaN otherwise
        /// or for an empty array. Widths 50.00, 50.03 and 50.04 give 50.00, while 50.00 and 50.06
        /// give NaN. Each lane is compared with the first lane, not with its neighbour.
        /// </summary>
        public static double GetLaneWidth(this IWebLane[] me)
        {
            if (me == null) throw new ArgumentNullException(nameof(me));
            var laneWidth = double.NaN;
            var tolerance = 0.05;
            foreach (var lane in me)
            {
                if (double.IsNaN(laneWidth))
                    laneWidth = lane.WidthMM;
                else if (Math.Abs(laneWidth - lane.WidthMM) > tolerance)
                    return double.NaN;
            }
            return laneWidth;
        }
        public static ILane[] GetSnapshot(this ILane[] me)
        {
            if (me == null) throw new ArgumentNullException(nameof(me));
            var ret = new ILane[me.Length];
            for (var i = 0; i < me.Length; i++)
            {
                ret[i] = new SnapshotLane(me[i]);
            }
            return ret;
        }

        /// <summary>
        /// Pairs lanes by array position and compares them exactly, with no tolerance, so any
        /// difference in count, LeftMM or WidthMM counts as a move.
        /// </summary>
        public static bool Moved(this IWebLane[] me, IWebLane[] other)
        {
            if (me == null || other == null)
                throw new ArgumentNullException(me == null ? nameof(me) : nameof(other));
            if (me.Length != other.Length)
                return true;
            for (var i = 0; i < me.Length; i++)
            {
                if (me[i].LeftMM != other[i].LeftMM || me[i].WidthMM != other[i].WidthMM)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Same test as Moved, but on the camera-pixel LeftCam and WidthCam.
        /// </summary>
        public static bool InspectionMoved(this IWebLane[] me, IWebLane[] other)
        {
            if (me == null || other == null)
                throw new ArgumentNullException(me == null ? nameof(me) : nameof(other));
            if (me.Length != other.Length)
                return true;
            for (var i = 0; i < me.Length; i++)
            {
                if (me[i].LeftCam != other[i].LeftCam || me[i].WidthCam != other[i].WidthCam)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the counts and all widths match and lane 0's LeftMM differs; the other
        /// lanes' left edges are not compared. Two empty arrays throw at me[0].
        /// </summary>
        public static bool MovedTogether(this IWebLane[] me, IWebLane[] other)
        {
            if (me == null || other == null)
                throw new ArgumentNullException(me == null ? nameof(me) : nameof(other));
            if (me.Length != other.Length)
                return false;
            for (var i = 0; i < me.Length; i++)
            {
                if (me[i].WidthMM != other[i].WidthMM)
                    return false;
            }
            return me[0].LeftMM != other[0].LeftMM;
        }
        /// <summary>
        /// Camera-pixel counterpart of MovedTogether, and it also throws on two empty arrays.
        /// </summary>
        public static bool InspectionMovedTogether(this IWebLane[] me, IWebLane[] other)
        {
            if (me == null || other == null)
                throw new ArgumentNullException(me == null ? nameof(me) : nameof(other));
            if (me.Length != other.Length)
                return false;
            for (var i = 0; i < me.Length; i++)
            {
                if (me[i].WidthCam != other[i].WidthCam)
                    return false;
            }
            return me[0].LeftCam != other[0].LeftCam;
        }

        /// <summary>
        /// Uses the order-based First/Last millimetre edges and compares them exactly.
        /// </summary>
        public static bool BoundariesChanged(this IWebLane[] me, IWebLane[] other)
        {
            return me.GetLeftLaneBoundary() != other.GetLeftLaneBoundary() || me.GetRightLaneBoundary() != other.GetRightLaneBoundary();
        }

        /// <summary>
        /// Uses the Min/Max camera-pixel edges, so array order does not matter.
        /// </summary>
        public static bool InspectionBoundariesChanged(this IWebLane[] me, IWebLane[] other)
        {
            return me.GetLeftInspectionLaneBoundary() != other.GetLeftInspectionLaneBoundary() || me.GetRightInspectionLaneBoundary() != other.GetRightInspectionLaneBoundary();
        }

        /// <summary>
        /// Records the lowest and highest array positions whose [LeftCam, RightCam) overlaps the
        /// span. When nothing overlaps, it leaves int.MaxValue and int.MinValue, which GetLaneRange
        /// replaces with the full range.
        /// </summary>
        private static void Calculate(int left, int right, ILane[] lanes, out int laneMin, out int laneMax)
        {
            laneMin = int.MaxValue;
            laneMax = int.MinValue;

            for (var i = 0; i < lanes.Length; i++)
            {
                var ll = lanes[i].LeftCam;
                var lr = lanes[i].RightCam;
                // A lane that ends at or before left lies wholly left of the span.
                if (left >= lr)
                    continue;
                // Stopping here relies on later lanes starting further right.
                if (right < ll) //no more hitting lanes therefore cancel
                    return;

                // A span that only touches a lane's LeftCam, with right equal to ll, passes none
                // of these tests, so that lane is not counted.
                if (left >= ll && left < lr //left is within
                    || right > ll && right <= lr // right is within
                    || left <= ll && right >= lr) // wraps around lane 
                {
                    if (i < laneMin) laneMin = i;
                    if (i > laneMax) laneMax = i;
                }
            }
        }
    }
}
