using JalbeNix.ServiceRegistry;
using System;
using AuxiliaryFunctions.CommandLineParser;

namespace PerformanceMonitoring
{
	/// <summary>
	/// Use it in a live client. Discards all counters and collects no performance data.
	/// </summary>
	public class NullPerformanceMonitoringService : IPerformanceMonitoringService, IService
	{
		public event EventHandler<EventArgs> ReadersUpdated = (e, r) => { } ;

		/// <summary>
		/// Registering puts this service into the service registry, where lookups by ServiceType
		/// find it.
		/// </summary>
		public NullPerformanceMonitoringService()
		{
			// Nothing to do here: no configuration, no initializing, no counters installed...
			ServiceExtensions.Register( this ) ;
		}

		public ServiceType ServiceType => ServiceType.PerformanceMonitoring ;

		/// <summary>
		/// Every measure is a no-op, and every reader reports "Not found" with zero values.
		/// </summary>
		public IMeasure GetMeasure( MeasureType type, string name, string unit, double scaling, string help = null,
								   string parent = null ) => new NullMeasure() ;

		/// <summary>
		/// Name of the measurement we want to read.
		/// </summary>
		/// <param name="measureItem"></param>
		/// <returns></returns>
		public IMeasureReader GetMeasureReader( MeasureItem measureItem ) =>  new NullMeasureReader( measureItem.Name, measureItem.Category ) ;

	}
}
