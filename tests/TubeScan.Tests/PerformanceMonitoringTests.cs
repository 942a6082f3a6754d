/*
 * Tests a timing measure's sample counting, the saving of a new counter definition to job storage,
 * and the null monitoring service's measures. It runs in the CoreServicesTests collection because
 * the storage test registers a service in the shared registry.
 */
using JalbeNix.ServiceRegistry;
using Moq;
using PerformanceMonitoring;
using TubeContracts.IO;
using Xunit;

namespace TubeScan.Tests
{
    [Collection(nameof(CoreServicesTests))]
    public class PerformanceMonitoringTests
    {
        [Fact]
        public void MeasureRecordsSamples()
        {
            // Cast to the concrete type to read Count and TotalTicks.
            var measure = (PerformanceMeasure)PerformanceMeasure.QueryPerformanceCounter();

            measure.StartMeasure();
            measure.StopMeasure();
            measure.AddMeasure(5);

            // A start/stop pair and an added sample count as one sample each, and the added 5
            // ticks bound the total from below.
            Assert.Equal(2, measure.Count);
            Assert.True(measure.TotalTicks >= 5);
        }

        [Fact]
        public void ANewCounterDefinitionIsSavedWhereTheSettingsLoadFrom()
        {
            // The settings are stored per user, that is with the job.
            var storage = new Mock<IStorageService>();
            var job = new Mock<IStorage>();
            storage.Setup(s => s.JobStorage).Returns(job.Object);
            storage.Setup(s => s.SystemStorage).Returns(new Mock<IStorage>().Object);
            // The storage mock stays registered only inside this block.
            using (var services = new RegisteredServices())
            {
                services.Add(storage, ServiceType.Storage);
                var settings = new PerformanceMonitoringSettings();

                settings.GetCounter(MeasureType.AverageTimer, "Items", "µs", 1e6);

                // Saved once, to job storage and not to system storage.
                job.Verify(s => s.Save(settings), Times.Once);
            }
        }

        [Fact]
        public void NullServiceHandsOutNullMeasures()
        {
            var service = new NullPerformanceMonitoringService();

            Assert.IsType<NullMeasure>(service.GetMeasure(MeasureType.AverageTimer, "Items", "µs", 1e6));
        }
    }
}
