/*
 * Merges several readers that share one unit into a single reader whose values are the sums of its
 * sources' values. Names, help texts and distinct categories are joined into text, and the history
 * is summed over the newest samples that all sources have. Property change notifications from
 * every source are passed on as this reader's own.
 */
using System.Collections.Generic ;
using System.ComponentModel ;
using System.Linq ;



using System ;
using AuxiliaryFunctions.Extensions;




using System.Windows.Media;


namespace PerformanceMonitoring
{

	internal class AccumulationMeasureReader : IMeasureReader
	{

		public AccumulationMeasureReader(IMeasureReader[] readers)
		{
			m_readers = readers ;

			// When the sources report more than one distinct unit, the constructor throws;
			// otherwise the one remaining unit becomes Unit.
			var units = readers.DistinctBy( x => x.Unit ).Select( r => r.Unit ).ToArray() ;

			if ( units.Length > 1 )
				throw new ArgumentException("Only readers with same Unit can be combined") ;

			Unit = units[0] ;

			foreach ( var reader in m_readers )
			{
				// The subscription is weak, so a source reader's PropertyChanged event does not
				// keep this combined reader alive.
				System.Windows.WeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>
					.AddHandler(reader, "PropertyChanged", OnBaseReaderChanged);
			}
		}

		public double CurrentValue => m_readers.Sum( x => x.CurrentValue ) ;
		public double MinValue => m_readers.Sum( x => x.MinValue ) ;

		public double[] History
		{
			get {
				var history = new List<double[]>( m_readers.Select( r => r.History ) ) ;
				// The result is only as long as the shortest history and is aligned at the newest
				// end. For example, [1,2,3] and [10,20] give length 2, with result[1]=3+20=23 and
				// result[0]=2+10=12.
				int maxLength = history.Min( x => x.Length ) ;
				double[] result = new double[maxLength] ;
				for ( int i = 0 ; i < maxLength ; ++i ) {
					foreach ( var h in history ) {
						result[maxLength - 1 - i] += h[h.Length - 1 - i] ;
					}
				}
				return result ;
			}
		}

		public double MaxValue => m_readers.Sum( x => x.MaxValue) ;
		public double AvgValue => m_readers.Sum( x => x.AvgValue) ;
		public string Name => string.Join( " + ", m_readers.Select( r => r.Name ) ) ;
		public string Parent => m_readers[0].Parent ;
		public string Category => string.Join( " + ", m_readers.DistinctBy( x => x.Category ).Select( r => r.Category ) ) ;
		public string Unit { get ; private set ;  }

		public string Help => string.Join( ", ", m_readers.Select( r => r.Help ) ) ;

		public int  MaxHistoryLength => m_readers.Min( x => x.MaxHistoryLength) ;

		public Color GraphColor
		{
			// The color is read from and written to the first source reader only.
			get => m_readers[0].GraphColor ;
			set => m_readers[0].GraphColor = value ;
		}


		public string DisplayName => Name ;

		public event PropertyChangedEventHandler PropertyChanged = (e, r) => { } ;


		public void Dispose()
		{
		}

		private void OnBaseReaderChanged( object sender, PropertyChangedEventArgs e )
		{
			// The source's event arguments are passed on unchanged with this reader as sender, so
			// listeners see the source's property name.
			PropertyChanged( this, e );
		}

		private IMeasureReader[] m_readers ;
	}

}
