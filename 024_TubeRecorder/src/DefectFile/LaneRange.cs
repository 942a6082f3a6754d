using System;
using JalbeNix.ServiceRegistry;

namespace TubeRecorder.DefectFile
{
    /// <summary>
    /// This class calculates the range of lanes affected by a defect blob that spans
    /// multiple lanes.
    /// </summary>
    public static class LaneRange
    {
        /// <summary>
        /// Calculates the range of lanes that a defect blob spans.
        /// </summary>
        /// <param name="left">The left camera of the defect blob.</param>
        /// <param name="right">The right camera of the defect blob.</param>
        /// <param name="lanes">The lanes of the production run.</param>
        /// <param name="laneMin">The minimum lane number of the defect blob.</param>
        /// <param name="laneMax">The maximum lane number of the defect blob.</param>
        public static void Calculate(int left, int right, ILane[] lanes, out int laneMin, out int laneMax)
        {
            // Seeded so any matching lane replaces them; with no match laneMin stays
            // Int32.MaxValue and laneMax Int32.MinValue, which callers must test.
            laneMin = Int32.MaxValue;
            laneMax = Int32.MinValue;
            for (int lane = 0; lane < lanes.Length; ++lane)
            {
                int laneLeft = lanes[lane].LeftCam;
                int laneRight = lanes[lane].RightCam;
                // Lanes must be ordered left to right by camera: lanes ending at or before the
                // blob's left edge are skipped, and the first lane starting past its right edge
                // ends the scan.
                if (left >= laneRight)
                    continue;

                if (right < laneLeft)
                    break;

                // A lane counts if the blob's left or right edge lies inside it, or the blob
                // covers it whole. Example: left 2, right 5 with lanes [0,3) and [3,6) gives
                // laneMin 0, laneMax 1.
                if (((left >= laneLeft && left < laneRight) ||
                     (right > laneLeft && right <= laneRight) ||
                     (left <= laneLeft && right >= laneRight)))
                {
                    if (lane < laneMin)
                        laneMin = lane;
                    if (lane > laneMax)
                        laneMax = lane;
                }
            }
        }
    }
}
