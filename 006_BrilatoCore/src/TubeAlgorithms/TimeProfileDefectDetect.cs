/*
 * Creates five microsecond measures for defect-detection stages, each named by its label and
 * grouped under "Fine/Coarse Processing". They are fetched again for every new instance.
 */
using System;
using Native;
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;
using PerformanceMonitoring;
using AuxiliaryFunctions;

namespace TubeAlgorithms
{
    public class TimeProfileDefectDetect
    {
        /// <summary>
        /// Looked up on each access, so the performance-monitoring service must be registered
        /// before construction. Otherwise the cast gives null and the field initializers throw
        /// NullReferenceException.
        /// </summary>
        private static PerformanceMonitoring.IPerformanceMonitoringService PerfMonService => ServiceExtensions.Services[ServiceType.PerfMon] as PerformanceMonitoring.IPerformanceMonitoringService;
        /// <summary>
        /// Only the label differs among the five measures; unit, factor, null argument and group
        /// are identical.
        /// </summary>
        public readonly PerformanceMonitoring.IMeasure TimeComparison = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Comparison", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeLaneMask = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Lane Mask", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeBlobFilter = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time BlobFilter", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeMorphology = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Morphology", "µs", 1000000.0, null, "Fine/Coarse Processing");
        public readonly PerformanceMonitoring.IMeasure TimeDefectAssign = PerfMonService.GetMeasure(MeasureType.PerfMonBase, "Time Defect Assign", "µs", 1000000.0, null, "Fine/Coarse Processing");
    }
}
