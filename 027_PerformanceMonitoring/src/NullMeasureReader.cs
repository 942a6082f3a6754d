/*
 * Stands in for a counter that could not be opened. It reports zeros, an empty history and a "Not
 * found" name, and it never raises PropertyChanged.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace PerformanceMonitoring
{
	public class NullMeasureReader : IMeasureReader
	{
		private string m_name ;
		private string m_category ;

		public NullMeasureReader(string name, string category = null )
		{
			m_name = name ;
			m_category = category ;
		}

		public double CurrentValue => 0 ;

		public string Name => "Not found: " + m_name ;
		public string Parent => string.Empty ;

		/// <summary>
		/// A null category falls back to MeasureCreation.Category on each read, so later changes to
		/// that default are reflected here.
		/// </summary>
		public string Category => m_category == null ? MeasureCreation.Category : m_category ;
		public double MinValue => 0 ;

		public double[] History => new double[0] ;

		public double MaxValue => 0 ;

		public double AvgValue => 0 ;

		public string Unit => string.Empty ;

		public string Help => string.Empty ;

		/// <summary>
		/// Shares MeasureReader's history length, so this reader matches real readers in size.
		/// </summary>
		public int MaxHistoryLength => MeasureReader.s_historyLength ;

		public Color GraphColor { get ; set ;  } = Colors.White ;

		public string DisplayName => Name ;

		public event PropertyChangedEventHandler PropertyChanged = (e, r) => { } ;


		public void Dispose()
		{
			
		}
	}
	}
