/*
 * Implements IMeasure with no effect: every method ignores its input, and GetTicks always returns
 * zero.
 */
using System.Linq.Expressions;

namespace PerformanceMonitoring
{
	/// <summary>
	/// Measure that discards all data.
	/// </summary>
	public class NullMeasure : IMeasure 
	{
		public void AddMeasure( long val ) {}


		public void AddMeasure()
		{
		}

		public long GetTicks()
		{
			return 0 ;
		}

		public void StartMeasure(){}
		public void StopMeasure(){}
		public void Dispose(){}
	}
}
