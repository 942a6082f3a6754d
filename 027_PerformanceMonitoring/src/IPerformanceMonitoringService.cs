/*
 * Hands out writable measures by type, name, unit and scaling, and readers for tree items, and
 * raises ReadersUpdated.
 */
using TubeContracts;
using System;

namespace PerformanceMonitoring
{
    public interface IPerformanceMonitoringService
    {
        event EventHandler<EventArgs> ReadersUpdated;

        IMeasure GetMeasure(MeasureType type, string name, string unit, double scaling, string help = null, string parent = null);
        
        IMeasureReader GetMeasureReader(MeasureItem measureItem);
    }
}
