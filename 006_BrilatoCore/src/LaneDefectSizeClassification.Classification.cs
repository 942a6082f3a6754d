using System;
using System.Drawing;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeSpeedAlgorithms;

namespace Brilato.Core
{
    /// <summary>
    /// The classification of the lanes' defect sizes, by the roll map settings: relative (a defect
    /// of at least MediumSizeFactor / LargeSizeFactor times the smallest defect the inspection
    /// reports is medium / large) or absolute (at least MediumSizeAbsoluteMM2 / LargeSizeAbsoluteMM2
    /// is medium / large); any smaller defect is small. Each lane gets the largest size of its
    /// defects.
    /// </summary>
    public partial class LaneDefectSizeClassification
    {
        /// <summary>
        /// From the valid blobs of the filter: a blob's size is its defect pixel count, relative to
        /// the filter's smallest blob (MinBlobWidth x MinBlobHeight); it counts in every lane it
        /// overlaps.
        /// </summary>
        public void Classificate(nqBlobFilter blobFilter, ILane[] lanes)
        {
            var rollMapSettings = (IRollMapSettings)ServiceExtensions.Settings[SettingsType.RollMap];
            // A filtered pixel covers DownsamplingHorizontal x DownsamplingVertical camera pixels.
            double pixelMM2 = CameraPixelMM2() * Math.Max(1, blobFilter.DownsamplingHorizontal) * Math.Max(1, blobFilter.DownsamplingVertical);
            int smallestBlob = Math.Max(1, blobFilter.MinBlobWidth * blobFilter.MinBlobHeight);

            int blobs = blobFilter.GetBlobCount();
            for (int blobNr = 1; blobNr <= blobs; blobNr++)
            {
                Rectangle rect = default;
                int defectPixels = 0;
                uint defectFlags = 0;
                if (!blobFilter.GetBlobInfo(blobNr, ref rect, ref defectPixels, ref defectFlags))
                    continue;

                var size = Classify(rollMapSettings, (double)defectPixels / smallestBlob, defectPixels * pixelMM2);
                foreach (var lane in lanes)
                {
                    if (rect.Left < lane.RightCam && rect.Right > lane.LeftCam && size > Lanes[lane.Index])
                        Lanes[lane.Index] = size;
                }
            }
        }

        /// <summary>
        /// From the coarse result grid ([image, lane Index], defective cells): a lane's size is its
        /// defective cells over its <paramref name="imagesPerLane"/> images, relative to one cell
        /// (GridX x GridY pixels of the coarse inspection settings).
        /// </summary>
        public void ClassificateCoarse(int[,] inspectionResults, ILane[] lanes, int imagesPerLane)
        {
            var rollMapSettings = (IRollMapSettings)ServiceExtensions.Settings[SettingsType.RollMap];
            var inspectionSettings = (IDefectInspectionSetting)ServiceExtensions.Settings[SettingsType.DefectInspection];
            double cellMM2 = CameraPixelMM2() * inspectionSettings.GridX * inspectionSettings.GridY;

            foreach (var lane in lanes)
            {
                int cells = 0;
                for (int image = 0; image < imagesPerLane; image++)
                {
                    cells += inspectionResults[image, lane.Index];
                }
                if (cells > 0)
                    Lanes[lane.Index] = Classify(rollMapSettings, cells, cells * cellMM2);
            }
        }

        private static LaneDefectSize Classify(IRollMapSettings settings, double relativeSize, double areaMM2)
        {
            if (settings.UseRelativeDefectSizeClassification)
            {
                if (relativeSize >= settings.LargeSizeFactor)
                    return LaneDefectSize.Large;
                if (relativeSize >= settings.MediumSizeFactor)
                    return LaneDefectSize.Medium;
            }
            else
            {
                if (areaMM2 >= settings.LargeSizeAbsoluteMM2)
                    return LaneDefectSize.Large;
                if (areaMM2 >= settings.MediumSizeAbsoluteMM2)
                    return LaneDefectSize.Medium;
            }
            return LaneDefectSize.Small;
        }

        /// <summary>
        /// The area of one camera pixel (StripeCameraResolutionMM squared), as RollMapSettings
        /// converts its absolute sizes.
        /// </summary>
        private static double CameraPixelMM2()
        {
            var hardwareSettings = (IHardwareSettings)ServiceExtensions.Settings[SettingsType.Hardware];
            return hardwareSettings.StripeCameraResolutionMM * hardwareSettings.StripeCameraResolutionMM;
        }
    }
}
