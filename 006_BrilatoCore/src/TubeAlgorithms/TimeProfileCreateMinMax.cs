/*
 * Creates eight performance measures, one per processing stage named in its label, all in
 * microseconds and grouped under "Fine/Coarse Processing". They are instance fields, so every new
 * instance requests its measures again from the monitoring service.
 */
using Native;
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;
using TubeInterop;
using PerformanceMonitoring;
using AuxiliaryFunctions;

namespace TubeAlgorithms
{
    public class TimeProfileCreateMinMax
    {
        /// <summary>
        /// Looked up in the service registry on every access. If no performance-monitoring service
        /// is registered, the as cast yields null and the first field initializer throws
        /// NullReferenceException, so registration must come before construction.
        /// </summary>
        private static PerformanceMonitoring.IPerformanceMonitoringService PerfMonService => ServiceExtensions.Services[ServiceType.PerfMon] as PerformanceMonitoring.IPerformanceMonitoringService;
        /// <summary>
        /// Arguments are the measure type, the label, the unit, the factor 1000000.0, null and the
        /// group; all eight measures share everything except the label.
        /// </summary>
        public readonly PerformanceMonitoring.IMeasure TimeBlur = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Blur", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeSplit = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Split", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeMinMax = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time MinMax", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeErode = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Erode", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeDilate = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Dilate", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeErodeDilate = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time ErodeDilate", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeErodeDilateTextZones = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time ErodeDilateTextZones", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeRegistrationTextZones = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time RegistrationTextZones", "µs", 1000000.0, null, "Fine/Coarse Processing");
    }
}
