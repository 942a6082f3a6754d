using System.Diagnostics ;
using System ;
using System.Runtime.InteropServices;

namespace PerformanceMonitoring
{
	/// <summary>
	/// Simple counting of events or a single long value.
	/// </summary>
	public class Measure : IMeasure
	{

		#region Protected Elements

		/// <summary>
		/// Helper to access hifi timer provided by native code.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
		protected static extern void QueryPerformanceCounter(ref long ticks) ;

		/// <summary>
		/// The performance counter we talk to.
		/// </summary>
		protected PerformanceCounter m_counter ;

	
		#endregion

		#region Run Time Interface

		/// <summary>
		/// Create a simple Performcance Counter Measure
		/// </summary>
		/// <param name="name">Name of the measurement, same as specified in Measures[].Name</param>
		public Measure(string name)
		{
			// The counter must already be installed in the application category; Measure never
			// creates counters itself.
			if ( ! PerformanceCounterCategory.CounterExists(name, MeasureCreation.Category) )
				throw new ArgumentException("Unknown counter requested") ;
			
			m_counter = new PerformanceCounter();

			m_counter.CategoryName = MeasureCreation.Category ;
			m_counter.CounterName = name ;
			m_counter.MachineName = "." ; 
			// Writable access is needed to increment; the value is reset to zero on every
			// construction.
			m_counter.ReadOnly = false  ;
			m_counter.RawValue = 0 ;
		}

	
		public virtual void AddMeasure( long val )
		{
			m_counter.IncrementBy(val) ;
		}

		public virtual void AddMeasure()
		{
			m_counter.Increment() ;
		}

		public long GetTicks()
		{
		
			// The value is in raw performance-counter ticks, not milliseconds; its frequency
			// depends on the machine.
			long t = 0 ;
			Measure.QueryPerformanceCounter( ref t ) ;

			return t ;
		}

		public virtual void StartMeasure()
		{
			// Only MeasureTime supports timing; plain and average measures throw here.
			throw new NotSupportedException() ;
		}

		public virtual void StopMeasure()
		{
			throw new NotSupportedException() ;
		}

		public virtual void Dispose()
		{
			m_counter.Dispose() ;
		}
	
		#endregion
	
	}

}
