/*
 * Builds bit masks that mark lanes and images for defects. Lane bits come from the cached lanes' x
 * ranges, and image indexes come from y divided by a cached image height. The static constructor
 * reads the lanes, images per lane and repeat height once and subscribes to the lane service and
 * roll settings, whose handlers keep those caches current. Rectangle rows are clamped to the valid
 * image range before masks are built.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System.ComponentModel;
using System.Drawing;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace JalbeNix.Lanes
{
    public static class MaskExtensions
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so both lookups are available
        /// there.
        /// </summary>
        private static ISnapshotLaneService s_SnapshotLaneService = Services[ServiceType.SnapshotLaneService] as ISnapshotLaneService;
        private static IRollSettings s_RollSettings = Settings[SettingsType.RollSettings] as IRollSettings;
        private static int s_RepeatHeight;
        private static int s_ImagesPerLane;
        private static int s_ImageHeight;
        private static ILane[] s_Lanes;

        static MaskExtensions()
        {
            s_SnapshotLaneService.LanesUpdated += OnLanesChanged;
            s_RollSettings.PropertyChanged += OnRollSettingsChanged;

            s_RepeatHeight = s_RollSettings.PhysicalRepeatHeight_px;
            s_ImagesPerLane = s_RollSettings.ImagesPerLane;
            // Integer division: a repeat of 1000 with 3 images gives a height of 333; zero images
            // per lane throws here.
            s_ImageHeight = s_RepeatHeight / s_ImagesPerLane;

            s_Lanes = s_SnapshotLaneService.SnapshotInspectionLanes;
        }

        /// <summary>
        /// Reads inspectionResults[image, lane index] for each image and every cached lane. An
        /// enabled lane with a positive count sets its bit in that image's mask and records the
        /// count. Lane indexes must stay below 32 to fit the bit mask.
        /// </summary>
        public static void FromInspectionResults(this int[,] inspectionResults, out DefectMask defectMask,
            out DefectPixelCounts pixelCounts)
        {
            defectMask = default;
            pixelCounts = new DefectPixelCounts(s_Lanes.Length, s_ImagesPerLane);

            for (int img = 0; img < s_ImagesPerLane; ++img)
            {
                int laneMask = 0;
                foreach (var lane in s_Lanes)
                {
                    int laneIndex = lane.Index;
                    int defectiveCount = inspectionResults[img, laneIndex];

                    // Disabled lanes and zero counts leave no bit and no entry.
                    if (lane.Enabled && defectiveCount > 0)
                    {
                        laneMask |= (1 << laneIndex);
                        pixelCounts[img, laneIndex] = defectiveCount;
                    }
                }
                
                defectMask[img] = (uint) laneMask;
            }
        }

        public static DefectMask DefectMaskFromRectangle(Rectangle rect)
        {
            var mask = new DefectMask();

            var laneMask = GetLaneMask(ref rect);
            GetImageRange(ref rect, out int firstImage, out int lastImage);

            // Every image in the range gets the same lane mask.
            for (int img = firstImage; img <= lastImage; ++img)
            {
                mask[img] = laneMask;
            }

            return mask;
        }

        public static DefectMask Add(DefectMask m1, Rectangle m2)
        {
            var laneMask = GetLaneMask(ref m2);
            GetImageRange(ref m2, out int firstImage, out int lastImage);

            for (int img = firstImage; img <= lastImage; ++img)
            {
                // Bits are ORed in, so existing marks are kept.
                m1[img] |= laneMask;
            }

            return m1;
        }

        public static LaneImageMask ImageMaskFromRectangle(Rectangle rect)
        {
            var mask = new LaneImageMask
            {
                LaneMask = GetLaneMask(ref rect),
                ImageMask = GetImageMask(ref rect)
            };

            return mask;
        }

        internal static uint GetLaneMask(ref Rectangle inspectedRect)
        {
            return s_Lanes.GetLaneMask(inspectedRect.Left, inspectedRect.Right);
        }

        internal static byte GetImageMask(ref Rectangle inspectedRect)
        {
            GetImageRange(ref inspectedRect, out var firstImage, out var lastImage);

            byte imgMask = 0;

            // Example: images 1 to 2 give 0b110, which is 6; a byte holds at most eight images.
            for (int img = firstImage; img <= lastImage; ++img)
            {
                imgMask |= (byte)(1 << img);
            }

            return imgMask;
        }

        internal static void GetLaneRange(ref Rectangle inspectedRect, out int firstImage, out int lastImage)
        {
            // Passes the x range to the lanes' GetLaneRange and returns what it produces.
            s_Lanes.GetLaneRange(inspectedRect.Left, inspectedRect.Right, out firstImage, out lastImage);
        }

        internal static void GetImageRange(ref Rectangle inspectedRect, out int firstImage, out int lastImage)
        {
            // Division truncates toward zero, so with height 333 any y from -332 to 332 lands on
            // image 0. Both ends are clamped to 0 through ImagesPerLane - 1 and swapped if
            // reversed. Example with 3 images: top 400 and bottom 1200 give 1 and 3, and 3 is
            // clamped to 2.
            firstImage = inspectedRect.Top / s_ImageHeight;
            if (firstImage < 0)
            {
                firstImage = 0;
            }
            else if (firstImage >= s_ImagesPerLane)
            {
                firstImage = s_ImagesPerLane - 1;
            }

            lastImage = inspectedRect.Bottom / s_ImageHeight;
            if (lastImage < 0)
            {
                lastImage = 0;
            }
            else if (lastImage >= s_ImagesPerLane)
            {
                lastImage = s_ImagesPerLane - 1;
            }

            if (lastImage < firstImage)
            {
                int tmp = firstImage;
                firstImage = lastImage;
                lastImage = tmp;
            }
        }

        private static void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two properties that affect image height are handled; each recomputes the
            // height using the cached value of the other.
            switch (e.PropertyName)
            {
                case nameof(IRollSettings.PhysicalRepeatHeight_px):
                    s_RepeatHeight = s_RollSettings.PhysicalRepeatHeight_px;
                    s_ImageHeight = s_RepeatHeight / s_ImagesPerLane;
                    break;
                
                case nameof(IRollSettings.ImagesPerLane):
                    s_ImagesPerLane = s_RollSettings.ImagesPerLane;
                    s_ImageHeight = s_RepeatHeight / s_ImagesPerLane;
                    break;
            }
        }

        private static void OnLanesChanged()
        {
            // Replaces the cached array so later masks use the new lanes.
            s_Lanes = s_SnapshotLaneService.SnapshotInspectionLanes;
        }
    }
}
