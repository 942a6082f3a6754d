/*
 * Converts between a list of lanes and the divider settings that store them. SetLanes flattens
 * lanes into N+1 divider positions in millimetres plus the indices of disabled lanes, and GetLanes
 * rebuilds lanes from such positions. Rebuilding clamps each position to the camera stripe through
 * LimitPosition, drops empty gaps, merges lanes narrower than the minimum width, caps the count,
 * falls back to one stripe-wide lane when nothing is left, and reapplies the disabled indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JalbeNix.ServiceRegistry;
using JalbeNix;

namespace JalbeNix.Lanes
{
    public static class LaneDividerSettingsExtensions
    {
        public static void SetLanes(this ILaneDividerSettings me, List<Lane> lanes)
        {
            // Positions hold each lane's left edge followed by the last lane's right edge, so
            // lanes at 0–100, 100–250 and 250–300 store [0, 100, 250, 300]; an empty list makes
            // Last() throw.
            double[] positions = new double[lanes.Count + 1];

            var disabledLanes = new List<int>();

            for (int i = 0; i < lanes.Count; i++)
            {
                positions[i] = lanes[i].LeftMM;

                if (!lanes[i].Enabled)
                {
                    disabledLanes.Add(i);
                }
            }

            positions[lanes.Count] = lanes.Last().RightMM;

            me.DisabledLanes = disabledLanes.ToArray();
            me.PositionsMM = positions;
        }

        public static List<Lane> GetLanes(this ILaneDividerSettings me, LaneService owner, double offset = 0)
        {
            if (offset == 0)
            {
                // A zero offset passes the stored array as is; any other offset shifts every
                // divider by the same amount.
                return me.GetLanes(me.PositionsMM, owner);
            }
            else
            {
                // Apply offset to all positions
                return me.GetLanes(me.PositionsMM.Select(x => x + offset).ToArray(), owner);
            }
        }

        public static List<Lane> GetLanes(this ILaneDividerSettings me, double[] positions, LaneService owner)
        {
            var widths = new List<double>();

            double left = 0;
            double currentLeft;
            double currentWidth;

            // Widths come from consecutive clamped positions; only the first clamped position
            // fixes the left edge, and later lanes are placed by chaining widths.
            for (int i = 0; i < positions.Length - 1; i++)
            {
                currentLeft = me.LimitPosition(positions[i]);
                currentWidth = me.LimitPosition(positions[i + 1]) - currentLeft;

                if (i == 0)
                {
                    left = currentLeft;
                    widths.Add(currentWidth);
                }
                else
                {
                    widths.Add(currentWidth);
                }
            }

            // Zero or negative widths, such as two positions clamped onto the same stripe edge,
            // are dropped, and chaining then closes the gap they leave.
            widths.RemoveAll(x => x <= 0);

            // Example with a minimum of 10 and widths [4, 3, 20, 5]: 4+3 gives 7, still narrow, so
            // 7+20 gives 27; the trailing 5 is then folded into it, leaving [32].
            while (widths.Count > 1 && widths.Any(x => x < me.MinLaneWidthMM))
            {
                // Merge narrow lanes downstream
                for (int i = 0; i < widths.Count - 1;)
                {
                    if (widths[i] < me.MinLaneWidthMM)
                    {
                        widths[i] += widths[i + 1];
                        widths.RemoveAt(i + 1);
                    }

                    if (!(widths[i] < me.MinLaneWidthMM))
                    {
                        i++;
                    }
                }

                // If last lane is still narrow, merge it with the previous one
                if (widths.Count > 1 && widths[widths.Count - 1] < me.MinLaneWidthMM)
                {
                    widths[widths.Count - 2] += widths[widths.Count - 1];
                    widths.RemoveAt(widths.Count - 1);
                }
            }

            if (widths.Count == 1)
            {
                if (widths[0] < me.MinLaneWidthMM)
                {
                    widths[0] = me.LimitPosition(me.MinLaneWidthMM);  // Ensure min
                }
            }
            
            // Surplus lanes are cut from the right, keeping the leftmost MaxNumberOfLanes.
            if (widths.Count > me.MaxNumberOfLanes)
            {
                widths.RemoveRange(me.MaxNumberOfLanes, widths.Count - me.MaxNumberOfLanes);
            }
            
            // With no width left, one lane spans the whole used stripe, starting at whichever
            // stripe edge maps to the smaller millimetre value.
            if (widths.Count < 1)
            {
                var maxWebPosition = DistortionService.GetAbsolutePositionOutsideMM(0);
                var minWebPosition = DistortionService.GetAbsolutePositionOutsideMM(me.StripeWidthTotalNumberOfUsedPixels);
                var stripeSize = Math.Abs(maxWebPosition - minWebPosition);

                left = Math.Min(maxWebPosition, minWebPosition);
                widths.Add(stripeSize);
            }

            var lanes = new List<Lane>();

            for (int i = 0; i < widths.Count; i++)
            {
                if (i == 0)
                {
                    lanes.Add(new Lane(owner, left, widths[0], true));
                    continue;
                }

                lanes.Add(new Lane(owner, lanes.Last(), widths[i], true));
            }

            if (me.DisabledLanes.Length != 0)
            {
                // Indices are matched against each rebuilt lane's Index, so stored indices past
                // the new lane count are ignored.
                foreach (var idx in me.DisabledLanes)
                {
                    var lane = lanes.FirstOrDefault(x => x.Index == idx);

                    if (lane != null)
                    {
                        lane.Enabled = false;
                    }
                }
            }

            return lanes;
        }

        /// <summary>
        /// Resolved from the service registry on every access rather than cached.
        /// </summary>
        private static IDistortionService DistortionService
        {
            get { return ServiceExtensions.Services[ServiceType.Distortion] as IDistortionService; }
        }

        /// <summary>
        /// The millimetre position is converted to camera pixels for the range check; outside 0 to
        /// the used pixel count it is replaced by the millimetre value of the nearer edge pixel,
        /// otherwise it is returned unchanged.
        /// </summary>
        public static double LimitPosition(this ILaneDividerSettings me, double position)
        {
            double pos = DistortionService.GetAbsolutePositionOutsidePX(position);

            if (pos < 0)
            {
                return DistortionService.GetAbsolutePositionOutsideMM(0);
            }
            else if (pos > me.StripeWidthTotalNumberOfUsedPixels)
            {
                return DistortionService.GetAbsolutePositionOutsideMM(me.StripeWidthTotalNumberOfUsedPixels);
            }
            else
            {
                return position;
            }
        }
    }
}
