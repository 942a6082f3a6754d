using PerformanceMonitoring;
using Xunit;

namespace TubeScan.Tests
{
    public class PerformanceMonitoringTests
    {
        [Fact]
        public void MeasureRecordsSamples()
        {
            var measure = (PerformanceMeasure)PerformanceMeasure.QueryPerformanceCounter();

            measure.StartMeasure();
            measure.StopMeasure();
            measure.AddMeasure(5);

            // One start/stop pair and one added value make the two samples the test expects.
            Assert.Equal(2, measure.Count);
            // The added 5 ticks alone bring the total to at least 5, whatever the timed pair took.
            Assert.True(measure.TotalTicks >= 5);
        }

        [Fact]
        public void NullServiceHandsOutNullMeasures()
        {
            var service = new NullPerformanceMonitoringService();

            Assert.IsType<NullMeasure>(service.GetMeasure(MeasureType.AverageTimer, "Items", "µs", 1e6));
        }
    }
}
