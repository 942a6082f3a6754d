namespace PerformanceMonitoring
{
	/// <summary>
	/// Convenience measure to measure total time consumption of a synchronous set of instructions.
	/// Should not use on callbacks or asynchronous calls.
	/// </summary>
	public class MeasureTime : MeasureAverage
	{
		private long m_lastStart ;
		private long m_lastStop ;

		public MeasureTime( string name ) : base(name)
		{}

		public override void StartMeasure()
		{
			// The raw tick counter is stored; the counter type turns tick differences into time.
			QueryPerformanceCounter( ref m_lastStart ) ;
		}

		public override void StopMeasure()
		{
			QueryPerformanceCounter( ref m_lastStop ) ;
 
			// The elapsed ticks of one start and stop pair add to the total, and the base counts
			// pairs, so nested or overlapping use mixes up intervals.
			m_counter.IncrementBy(m_lastStop - m_lastStart);
			m_base.Increment() ;
		}
	}
}
