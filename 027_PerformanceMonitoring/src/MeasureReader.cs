using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

using AuxiliaryFunctions.Extensions;
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Threading;

namespace PerformanceMonitoring
{
	/// <summary>
	/// Make data accessible to other code. We want to display them in
	/// a gui with real time update. At the same time, only one instance
	/// per measured value can be created. Only one thread can read execute
	/// the native code.
	/// The MeasureReader reads a specific measurement and provides most
	/// of the statistic data.
	/// </summary>
	class MeasureReader : IMeasureReader 
	{

		#region Events

		public event PropertyChangedEventHandler PropertyChanged = (e, r) => { } ;
		public static event Action ReadersUpdated = () => { } ;

		#endregion

		#region Properties

		public double CurrentValue => m_currentValue * m_scaling ;
		/// <summary>
		/// The sentinels stay in place until a first nonzero value is read, and zero is reported
		/// until then.
		/// </summary>
		public double MinValue => m_minValue == double.MaxValue ? 0 : m_minValue * m_scaling ;
		public double MaxValue => m_maxValue == double.MinValue ? 0 : m_maxValue * m_scaling ;

		public double AvgValue => m_avgValue * m_scaling ;

		/// <summary>
		/// The window length is shared by all readers; changing s_historyLength affects every
		/// instance.
		/// </summary>
		public int MaxHistoryLength => s_historyLength ;

		public double[] History => m_values.Select( val => val * m_scaling ).ToArray() ;

		public Color GraphColor
		{
			get => m_graphColor ;
			set {
				if ( value != m_graphColor )
				{
					m_graphColor = value ;
					// The colour is written back into the stored MeasureInfo so it is saved with
					// the settings.
					var measure = GetMeasureInfoFromDisplayName() ;
					if ( measure != null )
					{
						measure.Color = m_graphColor.ToGdiColor() ;
					}
					NotifyPropertyChanged();
				}
			}
		}

		private MeasureInfo GetMeasureInfoFromDisplayName()
		{
			// Settings are keyed by counter name, so a display name that differs falls back to the
			// list of available readers.
			var measure = Settings.GetMeasureInfo( DisplayName );
			if ( measure == null )
			{
				var item = PerformanceMonitoringViewModel.AvailableReaders.Items
					.Where( x => x.DisplayName == DisplayName )
					.FirstOrDefault();
				if ( item != null )
				{
					measure = item.MeasureInfo ;
				}
			}

			return measure ;
		}

		public string Parent { get ; private set ; }
		public string Name => m_counter.CounterName ;
		public string Help => m_counter.CounterHelp  ;
		public string Category => m_counter.CategoryName ;
		public string DisplayName => m_displayName ?? Name ;
		public string Unit
		{
			get => m_unit ;
			set
			{
				if ( value != m_unit )
				{
					m_unit = value ;
					NotifyPropertyChanged();
				}
			}
		}

		#endregion

		#region Private Members

		private PerformanceMonitoringSettings Settings => ServiceExtensions.Settings[SettingsType.PerformanceMonitoring] as PerformanceMonitoringSettings ;

		internal static int s_historyLength = 100 ;

		/// <summary>
		/// Built with Dispatcher.CurrentDispatcher at first use of this type, so that first use
		/// must happen on the UI thread that shows the data.
		/// </summary>
		private static readonly DispatcherTimer s_timer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.SystemIdle, ReadMeasurements, Dispatcher.CurrentDispatcher );

		private static List<WeakReference<MeasureReader>> s_instances = new List<WeakReference<MeasureReader>>() ;

		private double m_scaling = 1 ;
		private double m_minValue = double.MaxValue ;
		private double m_maxValue = double.MinValue ;
		private double m_currentValue = 0 ;
		private double m_avgValue = 0 ;
		private LinkedList<double> m_values = new LinkedList<double>() ; 
		private Color m_graphColor = Colors.Red ;
		private readonly string m_displayName ;
		private string m_unit = string.Empty ;
		private readonly PerformanceCounter m_counter ;

		private bool m_firstRead = true ;

		private static Logger log = NLog.LogManager.GetCurrentClassLogger() ;
		#endregion

		#region Run Time Interface

		/// <summary>
		/// Create a new measure reader for the given counter.
		/// </summary>
		/// <param name="item">What to read</param>
		public MeasureReader( MeasureItem item )
		{
			m_displayName = item.DisplayName ;
			m_counter = new PerformanceCounter() {
				CategoryName = item.Category ?? MeasureCreation.Category,
				InstanceName = item.InstanceName,
				CounterName = item.Name,
				MachineName = ".",
				ReadOnly = true
			};

			// Initialize and register
			// The MeasureInfo has to contain redundant information about settings
			// that cannot be retrieved from the PerformanceCounter class:unit, help
			MeasureInfo measureInfo = null ;
			// Counters of the application category take their unit, scaling and colour from
			// settings; other categories from the item itself.
			if ( item.Category == null || item.Category == MeasureCreation.Category )
			{
				measureInfo = Settings.GetMeasureInfo( item.Name ) ;
			}
			else
			{
				measureInfo = item.MeasureInfo ;
			}
				
			if (measureInfo != null)
			{
				Unit = measureInfo.Unit ;
				m_scaling = measureInfo.Scaling ;
				GraphColor = measureInfo.Color.ToWpfColor() ;
				Parent = measureInfo.Parent ;
			}
			else
			{
				log.Warn( "Unknown Performance Counter {0}/{1}", item.Category ?? MeasureCreation.Category, item.Name ) ;
			}

			// A weak reference keeps the timer list from holding readers alive once nothing else
			// uses them.
			s_instances.Add( new WeakReference<MeasureReader>( this ) ) ;
		}

		public override string ToString()
		{
			return DisplayName ;
		}

		private void ReadNextValue()
		{
			var value = m_counter.NextValue();
			// The first NextValue on many counter types returns zero, because rates need two
			// samples, so leading zeros are skipped and not stored.
			if ( m_firstRead && value == 0f )
			{
				return ;
			}

			m_firstRead = false ;

			var val = (double)value ;

			m_currentValue = val ;
			NotifyPropertyChanged(nameof(CurrentValue));
			m_values.AddLast( val ) ;

			// Calculate min and max values
			if ( m_currentValue > m_maxValue )
			{
				m_maxValue = m_currentValue ;
				NotifyPropertyChanged(nameof(MaxValue));
			}

			if ( m_currentValue < m_minValue )
			{
				m_minValue = m_currentValue ;
				NotifyPropertyChanged(nameof(MinValue));
			}

			// Calculate average over the sliding window
			if ( m_values.Count > s_historyLength )
			{
				var removed = m_values.First();
				m_values.RemoveFirst() ;
				var newAverage = (m_avgValue * m_values.Count - removed + m_currentValue) / m_values.Count ;

				if ( newAverage != m_avgValue )
				{
					m_avgValue = newAverage ;
					NotifyPropertyChanged(nameof(AvgValue));
				}
				// Min and max are only rescanned when the dropped value was the extreme, keeping
				// the usual step constant in cost.
				if ( removed <= m_minValue )
				{
					RecalculateMinValue();
				}
				if ( removed >= m_maxValue ) 
				{
					RecalculateMaxValue();
				}
			}
			else
			{
				// While the window fills, a running mean is kept. Example: average 4 over 2
				// values, new 7 gives (4*2 + 7)/3 = 5.
				var newAverage = (m_avgValue * (m_values.Count-1) + m_currentValue) / m_values.Count ;

				if ( newAverage != m_avgValue )
				{
					m_avgValue = newAverage ;
					NotifyPropertyChanged(nameof(AvgValue));
				}
			}

			NotifyPropertyChanged(nameof(History));
		}

		/// <summary>
		/// Recalculates the smallest value in the sliding window.
		/// </summary>
		private void RecalculateMinValue()
		{
			var newMinVal = double.MaxValue ;
			foreach ( var value in m_values )
			{
				if ( value < newMinVal )
				{
					newMinVal = value ;
				}
			}

			if ( m_minValue != newMinVal )
			{
				m_minValue = newMinVal ;
				NotifyPropertyChanged(nameof(MinValue));
			}
		}

		/// <summary>
		/// Recalculates the largest value in the sliding window.
		/// </summary>
		private void RecalculateMaxValue()
		{
			var newMaxVal = double.MinValue ;
			foreach ( var value in m_values )
			{
				if ( value > newMaxVal )
				{
					newMaxVal = value ;
				}
			}

			if ( m_maxValue != newMaxVal )
			{
				m_maxValue = newMaxVal ;
				NotifyPropertyChanged(nameof(MaxValue));
			}
		}

		public void Dispose()
		{
			m_counter.Dispose() ;
		}


		/// <summary>
		/// This is called in a timer and does the job collecting the data.
		/// Should probably be part of PerformanceMonitoringService
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private static void ReadMeasurements( object sender, EventArgs e )
		{
			var hasOneValidInstance = false ;
			// The loop runs backwards so that RemoveAt does not skip entries.
			for ( int ii = s_instances.Count-1; ii >= 0 ; --ii )
			{
				MeasureReader mr ;
				if ( s_instances[ii].TryGetTarget( out mr ) )
				{
					mr.ReadNextValue( ) ;
					hasOneValidInstance = true ;
				}
				else
				{
					s_instances.RemoveAt(ii);
				}
			}

			if ( hasOneValidInstance )
			{
				ReadersUpdated();
			}
		}

		/// <summary>
		/// Notifies UI elements that data changed.
		/// </summary>
		/// <param name="propertyName"></param>
		private void NotifyPropertyChanged( [CallerMemberName] string propertyName = "" )
		{
			PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
		}
		#endregion

	}


}
