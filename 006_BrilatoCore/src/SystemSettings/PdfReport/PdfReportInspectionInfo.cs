/*
 * Holds the inspection parameters that PdfReportSetup.Generate copies from either the fine or the
 * coarse inspection settings, so that the PDF report can print them.
 */
namespace Brilato.Core.SystemSettings.PdfReport
{
    using TubeContracts.PdfReport;

    public class PdfReportInspectionInfo
        : IPdfReportInspectionInfo
    {
        /// <summary>
        /// Generate sets this to true for fine and false for coarse; it stays null if no object is
        /// built.
        /// </summary>
        public bool? FineInspection { get; set; }
        public string DefectInspectionSettingName { get; set; }
        public int DefectMinWidth { get; set; }
        public int DefectMinHeight { get; set; }
        /// <summary>
        /// In fine mode this holds a density percentage; in coarse mode it holds the search radius.
        /// </summary>
        public int DefectSize { get; set; }
        /// <summary>
        /// Only the coarse branch fills this, so in fine mode it keeps its default of 0.
        /// </summary>
        public int DefectsInRadius { get; set; }
        public string LightInspectionSettingName { get; set; }
        public double LightToleranceRed { get; set; }
        public double LightToleranceGreen { get; set; }
        public double LightToleranceBlue { get; set; }
        public string ColorInspectionSettingName { get; set; }
        public double ColorToleranceRed { get; set; }
        public double ColorToleranceGreen { get; set; }
        public double ColorToleranceBlue { get; set; }
    }
}
