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

            Assert.Equal(2, measure.Count);
            Assert.True(measure.TotalTicks >= 5);
        }
    }
}
