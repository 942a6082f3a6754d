/*
 * Converts between the flat divider list held by ILaneDividerSettings and a list of Lane objects.
 * SetLanes stores N lanes as N + 1 positions plus the indices of disabled lanes. GetLanes reads
 * positions back, clamps them to the camera's reach, merges lanes narrower than MinLaneWidthMM,
 * caps the count at MaxNumberOfLanes and reapplies the disabled flags. Conversions between
 * millimetres and pixels go through the distortion service registry entry.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.Linq;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core.Lanes
{
    public static class LaneDividerSettingsExtensions
    {
        public static void SetLanes(this ILaneDividerSettings me, List<Lane> lanes)
        {
            // Each lane contributes its left edge, and the last lane also contributes its right
            // edge, so three lanes give four positions; lanes.Last() needs at least one lane.
            double[] positions = new double[lanes.Count + 1];
            List<int> disabledIndexes = new List<int>();

            for (int i = 0; i < lanes.Count; i++)
            {
                var lane = lanes[i];
                positions[i] = lane.LeftMM;

                if (!lane.Enabled)
                {
                    disabledIndexes.Add(i);
                }
            }
            positions[lanes.Count] = lanes.Last().RightMM;

            me.DisabledLanes = disabledIndexes.ToArray();
            me.PositionsMM = positions;
        }

        public static List<Lane> GetLanes(this ILaneDividerSettings me, LaneService owner, double offset = 0)
        {
            if (offset == 0)
            {
                return GetLanes(me, me.PositionsMM, owner);
            }

            // Shifts every divider by the same amount without touching the stored positions;
            // offset 5 turns [10, 50] into [15, 55].
            return GetLanes(me, me.PositionsMM.Select(x => x + offset).ToArray(), owner);
        }

        public static List<Lane> GetLanes(this ILaneDividerSettings me, double[] positions, LaneService owner)
        {
            List<double> lanes = new List<double>();

            double left = 0;
            for (int i = 0; i < positions.Length - 1; i++)
            {
                // Both ends are clamped before subtracting, so two dividers beyond the same edge
                // give width 0, which the RemoveAll below drops.
                double pos = me.LimitPosition(positions[i]);
                double width = me.LimitPosition(positions[i + 1]) - pos;

                if (i == 0)
                {
                    left = pos;
                    lanes.Add(width);
                }
                else
                {
                    lanes.Add(width);
                }
            }

            lanes.RemoveAll(x => x <= 0);

            // Join lanes with to small width
            while (lanes.Count > 1 && lanes.Any(x => x < me.MinLaneWidthMM))
            {
                // A lane below the minimum absorbs its right neighbour, and the index advances
                // only once that lane is wide enough. With minimum 20, widths [5, 10, 30] become
                // [15, 30] and then [45].
                for (int i = 0; i < lanes.Count - 1;)
                {
                    if (lanes[i] < me.MinLaneWidthMM)
                    {
                        lanes[i] += lanes[i + 1];
                        lanes.RemoveAt(i + 1);
                    }

                    if (lanes[i] >= me.MinLaneWidthMM)
                    {
                        i++;
                    }
                }

                // The inner loop never tests the last lane on its own, so a narrow last lane is
                // merged into its left neighbour here: [30, 10] becomes [40].
                if (lanes.Count > 1)
                {
                    if (lanes[lanes.Count - 1] < me.MinLaneWidthMM)
                    {
                        lanes[lanes.Count - 2] += lanes[lanes.Count - 1];
                        lanes.RemoveAt(lanes.Count - 1);
                    }
                }
            }

            if (lanes.Count == 1)
            {
                if (lanes[0] < me.MinLaneWidthMM)
                {
                    lanes[0] = me.LimitPosition(me.MinLaneWidthMM);
                }
            }

            if (lanes.Count > me.MaxNumberOfLanes)
            {
                // Surplus lanes are removed from the right and their width is not merged into the
                // others.
                lanes.RemoveRange(me.MaxNumberOfLanes, lanes.Count - me.MaxNumberOfLanes);
            }

            // Divider disabled
            if (lanes.Count < 1)
            {
                // When no lane survives, one lane is created spanning pixel 0 to the last used
                // pixel, starting at the smaller millimetre edge.
                double zeroCamPos = DistortionService.GetAbsolutePositionOutsideMM(0);
                double maxCamPos = DistortionService.GetAbsolutePositionOutsideMM(me.StripeWidthTotalNumberOfUsedPixels);
                double width = Math.Abs(zeroCamPos - maxCamPos);
                left = Math.Min(zeroCamPos, maxCamPos);
                lanes.Add(width);
            }

            List<Lane> result = new List<Lane>();
            for (int i = 0; i < lanes.Count; i++)
            {
                if (i == 0)
                {
                    result.Add(new Lane(owner, left, lanes[0]));
                }
                else
                {
                    result.Add(new Lane(owner, result.Last(), lanes[i]));
                }
            }

            if (me.DisabledLanes.Length > 0)
            {
                foreach (var idx in me.DisabledLanes)
                {
                    // Disabled flags are matched by Lane.Index; an index with no matching lane,
                    // for example after merging, is ignored.
                    Lane lane = result.FirstOrDefault(x => x.Index == idx);
                    if (lane != null)
                    {
                        lane.Enabled = false;
                    }
                }
            }

            return result;
        }

        public static double LimitPosition(this ILaneDividerSettings me, double position)
        {
            // A position beyond the camera range is replaced by the millimetre value of the nearer
            // edge. With 4000 used pixels, a position mapping to 4100 px returns the value for
            // pixel 4000.
            double pixelPosition = DistortionService.GetAbsolutePositionOutsidePX(position);

            if (pixelPosition < 0)
            {
                return DistortionService.GetAbsolutePositionOutsideMM(0);
            }
            else if (pixelPosition > me.StripeWidthTotalNumberOfUsedPixels)
            {
                return DistortionService.GetAbsolutePositionOutsideMM(me.StripeWidthTotalNumberOfUsedPixels);
            }
            else
            {
                return position;
            }
        }

        /// <summary>
        /// Looked up from the registry on every access rather than cached.
        /// </summary>
        private static IDistortionService DistortionService => Services[ServiceType.Distortion] as IDistortionService;
    }
}
