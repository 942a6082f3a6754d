using System;
using System.Diagnostics ;

namespace PerformanceMonitoring
{
	/// <summary>
	/// Base Measure for average calculations.
	/// For averages we need a base counter per measure.
	/// </summary>
	

	public class MeasureAverage : Measure
	{

		/// <summary>
		/// Base Counter for average calculations
		/// </summary>
		protected PerformanceCounter   m_base ;

		/// <summary>
		/// Create a base measure tou calculate averages
		/// </summary>
		/// <param name="name">Name of the measurements, takes the name and adds " base"
		/// to it.</param>
		public MeasureAverage( string name ):base(name)
		{
			// The suffix must match MeasureCreation.BASE_SUFFIX, or the base counter is not found.
			string baseName = name + " base" ;
			
			if ( ! PerformanceCounterCategory.CounterExists(baseName, MeasureCreation.Category) )
				throw new ArgumentException("Unknown counter requested") ;

			m_base = new PerformanceCounter();

			m_base.CategoryName = MeasureCreation.Category;
			m_base.CounterName = baseName ;
			m_base.MachineName = "." ; 
			m_base.ReadOnly = false  ;
		}

		/// <summary>
		/// Every sample increments the base by one, so the shown average is the total divided by
		/// the number of samples.
		/// </summary>
		public override void AddMeasure( long val )
		{
			m_counter.IncrementBy(val) ;
			m_base.Increment() ;
		}

		public override void AddMeasure()
		{
			m_counter.Increment() ;
			m_base.Increment() ;
		}

		public override void Dispose()
		{
			// The base is released first, then the main counter.
			m_base.Dispose() ;
			base.Dispose() ;
		}

	}
}
