/*
 * Checks end to end that the PDF report service writes a roll report from a generated setup and
 * the figures of the roll counter. The test uses real reference-image, roll-counter and report
 * services and fills one roll in the counter. It then swaps to a new roll and renders reports. It
 * reads the text drawn on the first page of each PDF and compares phrases in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brilato.Core;
using Brilato.Core.Services;
using Brilato.Core.SystemSettings.PdfReport;
using JalbeNix.PdfReport;
using JalbeNix.PdfReport.Settings;
using JalbeNix.ServiceRegistry;
using Moq;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using Xunit;

namespace TubeScan.Tests
{
    public class PdfReportTests
    {
        /// <summary>The texts the page draws, one word or line each.</summary>
        private static IEnumerable<string> Texts(CObject content) => content switch
        {
            CString text => new[] { text.Value },
            COperator op => Texts(op.Operands),
            CSequence sequence => sequence.SelectMany(Texts),
            _ => Enumerable.Empty<string>()
        };

        [Fact]
        public void TheRollReportIsWrittenFromTheSetupTheProgramGathersWithTheFiguresOfTheRollTheResetFinished()
        {
            using var isolation = new SettingsIsolation();
            using var services = new RegisteredServices();
            // A fresh directory for each run, so the single-file match in Report sees no file from
            // another run; the finally block deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "PdfReportTests_" + Guid.NewGuid().ToString("N"));
            // Create saves whatever was registered for the type so that disposing services puts it
            // back; the services it builds are expected to register themselves.
            services.Create(ServiceType.ReferenceImage, () => new ReferenceImageService());
            var counter = services.Create(ServiceType.RollCounter, () => new RollCounterService());
            var service = services.Create(ServiceType.PdfReportService, () => new PdfReportService());
            service.Initialize();
            try
            {
                CoreSettings.RegisterAll();
                var settings = new PdfReportSettings { MachineNumber = "M7" };
                settings.RecentOperators.Add("Anna");
                settings.Register();
                var setup = PdfReportSetup.Generate(12);
                setup.ReportsPath = dir;
                string Report(string name)
                {
                    var generated = new TaskCompletionSource<bool>();
                    // Each call adds one more handler, and earlier handlers stay subscribed; their
                    // completion sources are already set, so their TrySetResult does nothing.
                    service.ReportGeneratedAsync += (n, success) => generated.TrySetResult(n == name && success);
                    service.CreateReport(name, setup, false);
                    // Fails if no successful notification for this name arrives within 60 s.
                    Assert.True(generated.Task.Wait(60000) && generated.Task.Result);
                    // For "Job A" the pattern is REPORT_JOBA_12_*.pdf: spaces removed, upper case,
                    // and the 12 given to Generate; Single fails on no match or on several.
                    string file = Directory.GetFiles(dir, "REPORT_" + name.Replace(" ", "").ToUpper() + "_12_*.pdf").Single();
                    // Texts walks operators and sequences recursively and keeps only string
                    // operands, so joining them with spaces lets strings drawn next to each other
                    // be matched as one phrase.
                    return string.Join(" ", Texts(ContentReader.ReadContent(PdfReader.Open(file, PdfDocumentOpenMode.Import).Pages[0])));
                }
                // a roll of three repeats, one defective and one not inspected, is reset; the next roll has one
                var lanes = new[] { new Mock<ILane>().Object };
                LaneType defective = default;
                // One lane and a one-cell grid; the first repeat is classed Medium, the second
                // None, and the third is not inspected.
                counter.AddInspectedRepeat(new int[1, 1], lanes, ref defective, new bool[1], new[] { LaneDefectSize.Medium });
                counter.AddInspectedRepeat(new int[1, 1], lanes, ref defective, new bool[1], new[] { LaneDefectSize.None });
                counter.AddNotInspectedRepeat(lanes);
                // Swap ends the roll of three repeats, and the repeat added after it belongs to
                // the new roll.
                counter.Swap();
                counter.AddNotInspectedRepeat(lanes);

                // Without UseCurrentRoll the report covers the roll that the swap finished.
                string finished = Report("Job A");
                Assert.Contains("Job: Job A", finished);
                Assert.Contains("Repeats: 3 Defective repeats: 1", finished);
                Assert.Contains("Not inspected repeats: 1", finished);

                // The report now reads the roll in progress, which holds only the single
                // not-inspected repeat.
                service.UseCurrentRoll = true;
                Assert.Contains("Repeats: 1 Defective repeats: 0", Report("Job B"));
            }
            finally
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }
    }
}
