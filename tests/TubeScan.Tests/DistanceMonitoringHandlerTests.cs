/*
 * Checks two parts of the distance-monitoring output. The first test writes two CSV files into a
 * DistanceMonitoring folder under the writer's results directory, one with only the header row and
 * one with a measured row. It then runs the handler's clean-up with isolated settings and expects
 * only the header-only file to be deleted. The second test reaches the writer's private frequency
 * field and SkipEntry method by reflection, on an object whose constructor never ran, and counts
 * how many of 100 calls are not skipped for each percentage setting.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Brilato.Core;
using Brilato.Core.Inspection;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using Xunit;

namespace TubeScan.Tests
{
    public class DistanceMonitoringHandlerTests
    {
        [Fact]
        public void CleaningUpTheCsvResultsDeletesTheDistanceProtocolsWithoutAResult()
        {
            string folder = Path.Combine(CsvFileWriter.ResultsDirectory, "DistanceMonitoring");
            Directory.CreateDirectory(folder);
            string headerOnly = Path.Combine(folder, "headerOnly.csv"), measured = Path.Combine(folder, "measured.csv");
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

        /// <summary>
        /// Of 100 results without defect, the percentage settings log that many.
        /// </summary>
        [Theory]
        [InlineData(InspectionResultFileEntryFrequency.Log20PercentOfAllResults, 20)]
        [InlineData(InspectionResultFileEntryFrequency.Log10PercentOfAllResults, 10)]
        [InlineData(InspectionResultFileEntryFrequency.Log5PercentOfAllResults, 5)]
        [InlineData(InspectionResultFileEntryFrequency.Log2PercentOfAllResults, 2)]
        [InlineData(InspectionResultFileEntryFrequency.Log1PercentOfAllResults, 1)]
        public void PercentageSamplingLogsThatShareOfTheResults(InspectionResultFileEntryFrequency frequency, int logged)
        {
            // The writer's file needs the production services; the sampling is tested on its own.
            var writer = (CsvFileWriter)FormatterServices.GetUninitializedObject(typeof(CsvFileWriter));
            // Only the frequency is set; every other field keeps its default value because no
            // constructor ran.
            typeof(CsvFileWriter).GetField("m_CurrentFrequency", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, frequency);
            var skipEntry = typeof(CsvFileWriter).GetMethod("SkipEntry", BindingFlags.NonPublic | BindingFlags.Instance);

            // All 100 calls go to the same object, so the share is counted over consecutive calls:
            // 20 percent means exactly 20 calls must return false.
            Assert.Equal(logged, Enumerable.Range(0, 100).Count(i => !(bool)skipEntry.Invoke(writer, new object[] { false })));
        }
    }
}
