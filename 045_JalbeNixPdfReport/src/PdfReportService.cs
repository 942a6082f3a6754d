using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using AuxiliaryFunctions.IO;
using Brilato.Core.SystemSettings.PdfReport;
using JalbeNix.PdfReport.Settings;
using JalbeNix.ServiceRegistry;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;
using TubeContracts.Enums;
using TubeContracts.PdfReport;

namespace JalbeNix.PdfReport
{
    /// <summary>
    /// Writes the roll report (PDFsharp): a page with the company header, the roll, the operator and
    /// machine, the inspection parameters and the reference image the setup gathered
    /// (PdfReportSetup.Generate) and the roll counter's figures, into the setup's reports folder. The
    /// work runs off the caller's thread; ReportGeneratedAsync tells the report name and whether the
    /// file was written.
    /// </summary>
    public class PdfReportService : IPdfReportService, IInitializableService
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        static PdfReportService()
        {
            // Windows fonts where they are; elsewhere the fonts PDFsharp brings.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
        }

        public PdfReportService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.PdfReportService;

        public event Action<string, bool> ReportGeneratedAsync = (name, success) => { };

        /// <summary>
        /// The report takes the figures of the roll being counted; otherwise those of the roll the
        /// last roll reset finished.
        /// </summary>
        public bool UseCurrentRoll { get; set; }

        public bool Initialized { get; private set; }

        /// <summary>The figures of the roll the last reset finished, taken before the counter cleared them.</summary>
        private string m_FinishedRoll;

        private static IRollCounterReadService RollCounter => (IRollCounterReadService)ServiceExtensions.Services[ServiceType.RollCounter];

        public void Initialize()
        {
            var counter = RollCounter;
            counter.BeforeReset += () => m_FinishedRoll = RollFigures(counter);
            Initialized = true;
        }

        /// <summary>
        /// Writes the report of <paramref name="name"/> (the roll or job) and opens it in the
        /// system's viewer if <paramref name="show"/>.
        /// </summary>
        public void CreateReport(string name, IPdfReportSetup setup, bool show)
        {
            string figures = UseCurrentRoll ? RollFigures(RollCounter) : m_FinishedRoll;
            Task.Run(() =>
            {
                bool success = false;
                try
                {
                    string file = Write(name, (PdfReportSetup)setup, figures);
                    success = true;
                    if (show)
                    {
                        Process.Start(file);
                    }
                }
                catch (Exception e)
                {
                    log.Error(e, "The report of {0} could not be created.", name);
                }
                ReportGeneratedAsync(name, success);
            });
        }

        private static string Write(string name, PdfReportSetup setup, string rollFigures)
        {
            var settings = ServiceExtensions.Settings[SettingsType.PdfReport] as PdfReportSettings;
            DateTime now = DateTime.Now;
            var document = new PdfDocument();
            document.Info.Title = "TubeScan Roll Report " + name;
            PdfPage page = document.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            using (XGraphics gfx = XGraphics.FromPdfPage(page))
            {
                var font = new XFont("Arial", 10);
                var chapterFont = new XFont("Arial", 20, XFontStyleEx.Bold);
                var text = new XTextFormatter(gfx);
                double margin = 40, width = page.Width.Point - 2 * margin, y = margin;

                // header: company and address left, logo right
                text.DrawString(settings?.CompanyName + "\n" + settings?.AddressLine1 + "\n" + settings?.AddressLine2 + "\n" + settings?.AddressLine3,
                    font, XBrushes.Black, new XRect(margin, y, width / 2, 60));
                string logo = Path.Combine(setup.LogoPath ?? string.Empty, setup.CompanyLogoFileName ?? string.Empty);
                if (File.Exists(logo))
                {
                    using (XImage image = XImage.FromFile(logo))
                    {
                        double height = 50, logoWidth = height * image.PixelWidth / image.PixelHeight;
                        gfx.DrawImage(image, margin + width - logoWidth, y, logoWidth, height);
                    }
                }
                y += 70;

                gfx.DrawString("TubeScan Roll Report", chapterFont, XBrushes.Black, new XRect(margin, y, width, 30), XStringFormats.TopCenter);
                y += 40;

                string summary = "Operator: " + setup.Operator +
                                 "\nMachine number: " + setup.MachineName +
                                 "\nTime: " + now.ToString("yyyy-MM-dd HH:mm") +
                                 "\n\nJob: " + name +
                                 "\nRoll number: " + setup.RollNumber +
                                 "\n\n" + rollFigures +
                                 "\n\nInspection settings" +
                                 "\n" + InspectionText(setup.InspectionInfo as PdfReportInspectionInfo);
                text.DrawString(summary, font, XBrushes.Black, new XRect(margin, y, width, 260));
                y += 270;

                if (setup.ReferenceImageWithExclusionRegions != null)
                {
                    using (var stream = new MemoryStream())
                    {
                        setup.ReferenceImageWithExclusionRegions.Save(stream, ImageFormat.Png);
                        stream.Position = 0;
                        using (XImage image = XImage.FromStream(stream))
                        {
                            double bottom = page.Height.Point - margin - 30;
                            double scale = Math.Min(width / image.PixelWidth, (bottom - y) / image.PixelHeight);
                            gfx.DrawImage(image, margin, y, image.PixelWidth * scale, image.PixelHeight * scale);
                        }
                    }
                }

                gfx.DrawString(String.Format("Roll Report created by TubeScan {0}. JalbeNix GmbH.", setup.TubeScanVersion), font, XBrushes.Black,
                    new XRect(margin, page.Height.Point - margin - 15, width, 15), XStringFormats.TopLeft);
            }

            // e.g. REPORT_JOBA_12_2024-03-05-07-09.pdf
            string fileName = "REPORT_" + name.Replace(" ", "").Replace("_", "").ToUpper() + "_" + setup.RollNumber + "_" + now.ToString("yyyy-MM-dd-HH-mm") + ".pdf";
            Directory.CreateDirectory(setup.ReportsPath);
            string file = Path.Combine(setup.ReportsPath, fileName);
            document.Save(file);
            return file;
        }

        /// <summary>
        /// The roll's repeats, those with a defect (with their share), those not inspected, and its
        /// failed measurements.
        /// </summary>
        private static string RollFigures(IRollCounterReadService counter)
        {
            int repeats = counter.RepeatCount;
            int defective = counter.GetDefectiveRepeatCount(false, LaneDefectSize.Small, repeats);
            return "Repeats: " + repeats +
                   "\nDefective repeats: " + defective + " (" + ((double)defective / repeats * 100).ToString("0.00") + " %)" +
                   "\nNot inspected repeats: " + counter.NotInspectedRepeats +
                   "\nFailed measurements: " + counter.MeasurementDefectCount;
        }

        /// <summary>
        /// The inspection type and its defect, brightness and colour parameters; "No inspection"
        /// without either.
        /// </summary>
        private static string InspectionText(PdfReportInspectionInfo info)
        {
            if (info?.FineInspection == null)
            {
                return "Inspection type: No inspection";
            }
            // The coarse inspection also counts the defects in the radius.
            string defect = info.DefectMinWidth + "; " + info.DefectMinHeight + "; " + info.DefectSize +
                            (info.FineInspection.Value ? "" : "; " + info.DefectsInRadius);
            return "Inspection type: " + (info.FineInspection.Value ? "Fine Inspection" : "Coarse Inspection") +
                   "\nDefect size: " + info.DefectInspectionSettingName + " (" + defect + ")" +
                   "\nBrightness: " + info.LightInspectionSettingName + " (" + info.LightToleranceRed + "; " + info.LightToleranceGreen + "; " + info.LightToleranceBlue + ")" +
                   "\nColor sensitivity: " + info.ColorInspectionSettingName + " (" + info.ColorToleranceRed + "; " + info.ColorToleranceGreen + "; " + info.ColorToleranceBlue + ")";
        }
    }
}
