using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brilato.Core;
using Brilato.Core.SystemSettings.PdfReport;
using JalbeNix.PdfReport;
using JalbeNix.PdfReport.Settings;
using JalbeNix.ServiceRegistry;
using Xunit;

namespace TubeScan.Tests
{
    public class PdfReportTests
    {
        [Fact]
        public void TheRollReportIsWrittenFromTheSetupTheProgramGathers()
        {
            using var isolation = new SettingsIsolation();
            string dir = Path.Combine(Path.GetTempPath(), "PdfReportTests_" + Guid.NewGuid().ToString("N"));
            var former = ServiceExtensions.Services[ServiceType.ReferenceImage] as IService;
            var references = new Brilato.Core.Services.ReferenceImageService();
            var service = new PdfReportService();
            try
            {
                CoreSettings.RegisterAll();
                var settings = new PdfReportSettings { MachineNumber = "M7" };
                settings.RecentOperators.Add("Anna");
                settings.Register();
                var setup = PdfReportSetup.Generate(12);
                setup.ReportsPath = dir;
                var generated = new TaskCompletionSource<bool>();
                service.ReportGeneratedAsync += (name, success) => generated.TrySetResult(name == "Job A" && success);

                service.CreateReport("Job A", setup, false);

                Assert.True(generated.Task.Wait(60000) && generated.Task.Result);
                string file = Directory.GetFiles(dir, "REPORT_JOBA_12_*.pdf").Single();
                string content = Encoding.ASCII.GetString(File.ReadAllBytes(file));
                Assert.StartsWith("%PDF", content);
                Assert.Contains("Job A", content);
            }
            finally
            {
                service.Unregister();
                references.Unregister();
                if (former != null)
                    ServiceExtensions.Register(former);
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }
    }
}
