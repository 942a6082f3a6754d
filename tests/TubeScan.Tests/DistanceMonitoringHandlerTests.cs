using System.IO;
using Brilato.Core;
using Brilato.Core.Inspection;
using JalbeNix.ServiceRegistry;
using Xunit;

namespace TubeScan.Tests
{
    public class DistanceMonitoringHandlerTests
    {
        [Fact]
        public void CleaningUpTheCsvResultsDeletesTheDistanceProtocolsWithoutAResult()
        {
            // The folder lies under the shared results directory, so the finally block removes it
            // even when an assertion fails.
            string folder = Path.Combine(CsvFileWriter.ResultsDirectory, "DistanceMonitoring");
            Directory.CreateDirectory(folder);
            string headerOnly = Path.Combine(folder, "headerOnly.csv"), measured = Path.Combine(folder, "measured.csv");
            // This file has only the header line and no result row, so the cleanup must delete it
            // and keep the measured file.
            File.WriteAllText(headerOnly, "Repeat;Result\n");
            File.WriteAllText(measured, "Repeat;Result\n1;ok\n");
            try
            {
                using (new SettingsIsolation())
                {
                    ServiceExtensions.Settings.Add(new DistanceMonitoringSettings());
                    new DistanceMonitoringHandler(null).CleanUpCsvDirectory();
                }
                Assert.False(File.Exists(headerOnly));
                Assert.True(File.Exists(measured));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
