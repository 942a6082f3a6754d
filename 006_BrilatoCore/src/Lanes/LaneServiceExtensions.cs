/*
 * Queries over lane arrays: mapping a camera pixel span to lane indices and a bitmask, reading
 * outer boundaries in mm, camera or screen units, finding a common lane width, and comparing two
 * lane sets for movement, block movement or changed outer bounds. The mm boundary helpers read the
 * first and last array elements, while the inspection and screen ones take the minimum and maximum
 * over all lanes, so they do not depend on array order or camera orientation. GetSnapshot wraps
 * each lane in a new SnapshotLane.
 */
using System.Linq;
using System.Drawing;
using JalbeNix.ServiceRegistry;
using TubeRecorder.DefectFile;

namespace Brilato.Core.Lanes
{
    public static class LaneServiceExtensions
    {
        public static void GetLaneRange(this ILane[] me, int left, int right, out int laneMin, out int laneMax)
        {
            int a, b;
            // Calculate yields array positions; a span starting left of the first lane or ending
            // right of the last one is widened to the outer element. Positions then become lane
            // Index values and are ordered, so laneMin is never above laneMax.
            LaneRange.Calculate(left, right, me, out a, out b);

            if (left < me[0].LeftCam)
            {
                a = 0;
            }
            if ((right) > me[me.Length - 1].RightCam)
            {
                b = me.Length - 1;
            }
            a = me[a].Index;
            b = me[b].Index;

            if (a < b)
            { laneMin = a; laneMax = b; }
            else
            { laneMin = b; laneMax = a; }
        }

        public static uint GetLaneMask(this ILane[] me, int left, int right)
        {
            int min, max;
            me.GetLaneRange(left, right, out min, out max);

            int num = 0;
            // Sets one bit per lane from min to max inclusive, e.g. lanes 1 to 3 give binary 1110,
            // which is 14.
            for (int i = min; i <= max; i++)
            {
                num |= 1 << i;
            }

            return unchecked((uint)num);
        }

        public static uint GetLaneMask(this ILane[] me, Rectangle rect)
        {
            return me.GetLaneMask(rect.Left, rect.Right);
        }

        /// <summary>
        /// Takes the first element as leftmost in camera pixels, unlike
        /// GetLeftInspectionLaneBoundary.
        /// </summary>
        public static int GetLeftLaneBoundary(this ILane[] me)
        {
            return me.First().LeftCam;
        }

        public static ILane GetIndexLane(this ILane[] me, int idx)
        {
            // Returns null when no lane has that index.
            return me.FirstOrDefault(x => x.Index == idx);
        }
        public static int GetRightLaneBoundary(this ILane[] me)
        {
            return me.Last().RightCam;
        }

        public static double GetLeftLaneBoundary(this IWebLane[] me)
        {
            return me.First().LeftMM;
        }

        public static double GetRightLaneBoundary(this IWebLane[] me)
        {
            return me.Last().RightMM;
        }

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

        public static IWebLane[] GetSnapshot(this IWebLane[] me)
        {
            IWebLane[] snapshot = new IWebLane[me.Length];
            for (int i = 0; i < me.Length; i++)
            {
                snapshot[i] = new SnapshotLane(me[i]);
            }
            return snapshot;
        }

        /// <summary>
        /// Returns the first lane's width when every lane is within 0.05 mm of it, otherwise NaN;
        /// an empty array also yields NaN. Example: 20.00, 20.04 and 19.97 give 20.00, while adding
        /// 20.06 gives NaN.
        /// </summary>
        public static double GetLaneWidth(this IWebLane[] me)
        {
            double targetT = double.NaN;
            foreach (IWebLane lane in me)
            {
                if (double.IsNaN(targetT))
                {
                    targetT = lane.WidthMM;
                }
                else
                {
                    if (System.Math.Abs(targetT - lane.WidthMM) > 0.05)
                    {
                        return double.NaN;
                    }
                }
            }
            return targetT;
        }

        public static ILane[] GetSnapshot(this ILane[] me)
        {
            ILane[] snapshot = new ILane[me.Length];
            for (int i = 0; i < me.Length; i++)
            {
                snapshot[i] = new SnapshotLane(me[i]);
            }
            return snapshot;
        }

        /// <summary>
        /// Compares left edge and width exactly, position by position; a different lane count
        /// counts as moved.
        /// </summary>
        public static bool Moved(this IWebLane[] me, IWebLane[] other)
        {
            if (me.Length != other.Length)
            {
                return true;
            }
            for (int i = 0; i < me.Length; i++)
            {
                if (me[i].LeftMM != other[i].LeftMM || me[i].WidthMM != other[i].WidthMM)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool InspectionMoved(this IWebLane[] me, IWebLane[] other)
        {
            if (me.Length != other.Length)
            {
                return true;
            }
            for (int i = 0; i < me.Length; i++)
            {
                if (me[i].LeftCam != other[i].LeftCam || me[i].WidthCam != other[i].WidthCam)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for a pure block shift: same count, identical widths and a different first
        /// left edge; a different count returns false.
        /// </summary>
        public static bool MovedTogether(this IWebLane[] me, IWebLane[] other)
        {
            if (me.Length != other.Length)
            {
                return false;
            }
            for (int i = 0; i < me.Length; i++)
            {
                if (me[i].WidthMM != other[i].WidthMM)
                {
                    return false;
                }
            }
            return me[0].LeftMM != other[0].LeftMM;
        }

        /// <summary>
        /// Camera-pixel form of MovedTogether, comparing rounded pixel widths and first left edges.
        /// </summary>
        public static bool InspectionMovedTogether(this IWebLane[] me, IWebLane[] other)
        {
            if (me.Length != other.Length)
            {
                return false;
            }
            for (int i = 0; i < me.Length; i++)
            {
                if (me[i].WidthCam != other[i].WidthCam)
                {
                    return false;
                }
            }
            return me[0].LeftCam != other[0].LeftCam;
        }

        /// <summary>
        /// Compares the first lane's left and the last lane's right mm edges of both sets.
        /// </summary>
        public static bool BoundariesChanged(this IWebLane[] me, IWebLane[] other)
        {
            return me.GetLeftLaneBoundary() != other.GetLeftLaneBoundary() || me.GetRightLaneBoundary() != other.GetRightLaneBoundary();
        }

        public static bool InspectionBoundariesChanged(this IWebLane[] me, IWebLane[] other)
        {
            return me.GetLeftInspectionLaneBoundary() != other.GetLeftInspectionLaneBoundary() || me.GetRightInspectionLaneBoundary() != other.GetRightInspectionLaneBoundary();
        }

    }
}
