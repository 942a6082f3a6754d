/*
 * Builds the data for a PDF report from the global settings and service registry. Generate chooses
 * which inspection parameters to report, then renders the reference image as a bitmap. It marks
 * no-inspection zones on the bitmap, optionally rotates it, and crops it to the used stripe. The
 * private static properties look the settings up again from the registry on every access, so each
 * call reflects the current values.
 */
namespace Brilato.Core.SystemSettings.PdfReport
{
    using AuxiliaryFunctions;
    using AuxiliaryFunctions.IO;
    using Brilato.Core.InspectionConfig;
    using JalbeNix.PdfReport.Settings;
    using JalbeNix.ServiceRegistry;
    using System.Drawing;
    using TubeContracts.Configuration;
    using TubeContracts.Hardware;
    using TubeContracts.Infrastructure;
    using TubeContracts.PdfReport;

    public class PdfReportSetup
      : IPdfReportSetup
    {
        public IIlluminationSettings IIlluminationSettings { get; set; }
        public string ReportsPath { get; set; }
        public string LogoPath { get; set; }
        public Bitmap ReferenceImageWithExclusionRegions { get; set; }
        public string TubeScanVersion { get; set; }
        public string CompanyLogoFileName { get; set; }
        public int RollNumber { get; set; }
        public string MachineName { get; set; }
        public string Operator { get; set; }
        public IPdfReportInspectionInfo InspectionInfo { get; set; }

        /// <summary>
        /// Runs three steps in order: it fills the inspection info, prepares the reference bitmap,
        /// and then assembles the result. InspectionInfo and ReferenceImageWithExclusionRegions can
        /// both come back null.
        /// </summary>
        public static PdfReportSetup Generate(int rollNumber)
        {
            PdfReportInspectionInfo info = null;
            bool? fineInspection = null;
            // Fine inspection is checked first, so it wins if both flags are set. If neither flag
            // is set, info stays null and the report carries no inspection parameters.
            if (InspectionSettings.UseFineInspection)
            {
                fineInspection = true;
                info = new PdfReportInspectionInfo
                {
                    DefectInspectionSettingName = HRDefectSettings.SelectedSettingsKey,
                    DefectMinHeight = HRDefectSettings.MinHeight,
                    DefectMinWidth = HRDefectSettings.MinWidth,
                    DefectSize = HRDefectSettings.MinDensityInPercent,
                    LightInspectionSettingName = HRLightSettings.SelectedSettingsKey,
                    LightToleranceRed = HRLightSettings.LightToleranceRed,
                    LightToleranceGreen = HRLightSettings.LightToleranceGreen,
                    LightToleranceBlue = HRLightSettings.LightToleranceBlue,
                    ColorInspectionSettingName = HRColorSettings.SelectedSettingsKey,
                    ColorToleranceRed = HRColorSettings.ColorToleranceRed,
                    ColorToleranceGreen = HRColorSettings.ColorToleranceGreen,
                    ColorToleranceBlue = HRColorSettings.ColorToleranceBlue
                };
            }
            else if (InspectionSettings.UseCoarseInspection)
            {
                // The coarse mapping differs from the fine one. GridY and GridX fill the minimum
                // height and width, SearchRadius fills DefectSize, and DefectsInRadius is also
                // set.
                fineInspection = false;
                info = new PdfReportInspectionInfo
                {
                    DefectInspectionSettingName = LRDefectSettings.SelectedSettingsKey,
                    DefectMinHeight = LRDefectSettings.GridY,
                    DefectMinWidth = LRDefectSettings.GridX,
                    DefectSize = LRDefectSettings.SearchRadius,
                    DefectsInRadius = LRDefectSettings.DefectsInRadius,
                    LightInspectionSettingName = LRLightSettings.SelectedSettingsKey,
                    LightToleranceRed = LRLightSettings.LightToleranceRed,
                    LightToleranceGreen = LRLightSettings.LightToleranceGreen,
                    LightToleranceBlue = LRLightSettings.LightToleranceBlue,
                    ColorInspectionSettingName = LRColorSettings.SelectedSettingsKey,
                    ColorToleranceRed = LRColorSettings.ColorToleranceRed,
                    ColorToleranceGreen = LRColorSettings.ColorToleranceGreen,
                    ColorToleranceBlue = LRColorSettings.ColorToleranceBlue
                };
            }

            // info is non-null only when one of the two branches ran, so this check avoids
            // dereferencing null when neither mode is active.
            if (info != null)
            {
                info.FineInspection = fineInspection;
            }

            // The bitmap stays null unless a reference image exists with at least one row and one
            // column in use.
            Bitmap bmp = null;

            var refImage = ReferenceImageService.ReferenceImage;
            if (refImage != null && refImage.ColumnsInUse > 0 && refImage.RowsInUse > 0)
            {
                bmp = refImage.ToBitmap();

                // The masks are applied before the rotation, so the zones are drawn in unrotated
                // image coordinates and turn together with the image.
                if (InspectionSettings.UseFineInspection)
                {
                    // make no inspection zones visible
                    foreach (nqShape shape in ZoneSettings.NoInspectionZones)
                    {
                        nqMaskBitmap.ApplyMask(bmp, nqConst.ExclusionRegionVisualizationColor,
                          shape.GetMask());
                    }
                }

                // The crop rectangle is computed before the rotation but applied after it. Without
                // rotation it keeps columns 0 to used−1. With rotation it starts at the unused
                // count. For example, a 2100-pixel-wide image with 100 unused and 2000 used keeps
                // columns 100 to 2099, which are columns 0 to 1999 before the 180° turn.
                int left =
                  WebViewingSettings.RotateLiveImage ?
                  ScanModeInspectionSettings.StripeWidthTotalNumberOfUnusedPixels : 0;
                // The full bitmap height is kept; only the width is trimmed to the used stripe.
                Rectangle usedArea = new Rectangle(left, 0, ScanModeInspectionSettings.StripeWidthTotalNumberOfUsedPixels, bmp.Height);

                // if we flip the bitmap we do not need to flip to view the usedArea
                if (WebViewingSettings.RotateLiveImage)
                {
                    bmp.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
                }

                // resize / cut bmp to used area 
                bmp = bmp.Clone(usedArea, bmp.PixelFormat);
            }

            // Always takes the first entry of RecentOperators.
            int index = 0;
            // Paths, logo name, machine name and version are read from settings at this moment;
            // the roll number is the only value the caller supplies.
            var res = new PdfReportSetup
            {

                CompanyLogoFileName = Files.CompanyLogoFileName,
                IIlluminationSettings = StrobeIlluminationSettings,
                InspectionInfo = info,
                MachineName = PdfReportSettings.MachineNumber,
                Operator = PdfReportSettings.RecentOperators[index],
                ReferenceImageWithExclusionRegions = bmp,
                ReportsPath = Directories.PathReports,
                LogoPath = Directories.PathConfig,
                RollNumber = rollNumber,
                TubeScanVersion = nqTubeScanVersion.TubeScanVersion
            };

            return res;
        }

        /// <summary>
        /// Each of these lookups returns null if the registry entry is of another type.
        /// </summary>
        private static IWebViewingSettings WebViewingSettings => ServiceExtensions.Settings[SettingsType.WebViewing] as IWebViewingSettings;

        private static StripeCameraSettings StripeCameraSettings => ServiceExtensions.Settings[SettingsType.StripeCamera] as StripeCameraSettings;

        private static IScanModeInspectionSetting ScanModeInspectionSettings => ServiceExtensions.Settings[SettingsType.ScanModeInspectionSettings] as IScanModeInspectionSetting;

        private static PdfReportSettings PdfReportSettings => ServiceExtensions.Settings[SettingsType.PdfReport] as PdfReportSettings;

        private static LRColorInspectionSettings LRColorSettings => ServiceExtensions.Settings[SettingsType.LRColorInspection] as LRColorInspectionSettings;

        private static LRDefectInspectionSettings LRDefectSettings => ServiceExtensions.Settings[SettingsType.LRDefectInspection] as LRDefectInspectionSettings;

        private static LRLightInspectionSettings LRLightSettings => ServiceExtensions.Settings[SettingsType.LRLightInspection] as LRLightInspectionSettings;

        private static HRColorInspectionSettings HRColorSettings => ServiceExtensions.Settings[SettingsType.HRColorInspection] as HRColorInspectionSettings;

        private static HRDefectInspectionSettings HRDefectSettings => ServiceExtensions.Settings[SettingsType.HRDefectInspection] as HRDefectInspectionSettings;

        private static HRLightInspectionSettings HRLightSettings => ServiceExtensions.Settings[SettingsType.HRLightInspection] as HRLightInspectionSettings;

        private static StrobeIlluminationSettings StrobeIlluminationSettings => ServiceExtensions.Settings[SettingsType.StrobeIlluminationSettings] as StrobeIlluminationSettings;

        private static ZoneSettings ZoneSettings => ServiceExtensions.Settings[SettingsType.ZoneSettings] as ZoneSettings;

        /// <summary>
        /// The reference image comes from the service registry, not from the settings registry used
        /// by the neighbouring properties.
        /// </summary>
        private static IReferenceImageService ReferenceImageService => ServiceExtensions.Services[ServiceType.ReferenceImage] as IReferenceImageService;


        /// <summary>
        /// Read twice in Generate, once for choosing the inspection info and once for drawing the
        /// exclusion zones. Each read is a separate registry lookup.
        /// </summary>
        private static IInspectionSettings InspectionSettings => ServiceExtensions.Settings[SettingsType.InspectionSettings] as IInspectionSettings;
    }
}
