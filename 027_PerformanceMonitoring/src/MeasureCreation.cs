using System.Diagnostics ;
using System.IO ;
using System.Reflection ;
using AuxiliaryFunctions ;
using AuxiliaryFunctions.CommandLineParser ;
using NLog ;
using JalbeNix.ServiceRegistry;
using System.Security.Principal;
using System;

namespace PerformanceMonitoring
{
	/// <summary>
	/// Create performance counters for the application.
	/// </summary>
	public class MeasureCreation
	{
		
		/// <summary>
		/// Category of all performance counters that we register.
		/// All application measurements are currently recored into the same category
		/// but with different counter names.
		/// </summary>
		public static string Category { get ; internal set ; } = Assembly.GetEntryAssembly().GetName().Name ;

		/// <summary>
		/// Each average counter has a BASE counter which we append to the counters
		/// name as a suffix with the following definition.
		/// </summary>
		public const string BASE_SUFFIX = " base" ;

		/// <summary>
		/// Create performance counters for this application.
		/// </summary>
		public void Install( )
		{
			// We iterate the specified counters and add some meta data to them: types and
			// base counters.

			foreach ( var mi in m_settings.MeasureInfos )
			{
				// The counters of all stored MeasureInfos are collected first, because a
				// category's counters can only be defined all at once when it is created.
				AddMeasure( mi.Type, mi.Name, mi.Help );
			}

			// Now add the counter category.
			PerformanceCounterCategory.Create( Category,			   // Our category name
											  string.Empty,			   // No specific helpfile
											  PerformanceCounterCategoryType.SingleInstance,
											  m_counters ) ;
		}

		/// <summary>
		/// Remove our performance counter category
		/// </summary>
		public void Uninstall( )
		{
			// Deleting and then creating again is the only way to change the counter set of an
			// existing category.
			if ( PerformanceCounterCategory.Exists( Category ) )
				PerformanceCounterCategory.Delete( Category ) ;
		}

		/// <summary>
		/// Helper to add a measure type to our category. Certain measure types have
		/// two definitions which we add here as well. Source of Base definitions:
		/// https://msdn.microsoft.com/en-us/library/windows/desktop/aa371724(v=vs.85).aspx
		/// </summary>
		/// <param name="type">Which type of measurment</param>
		/// <param name="name">Name of the measurement, is unique.</param>
		/// <param name="help">Help message. Not used by visual studio performance monitor.</param>
		private void AddMeasure( MeasureType type, string name, string help )
		{
			if ( help == null )
				help = name ;

			var counter = new CounterCreationData() ;

			counter.CounterName = name ;
			counter.CounterHelp = help ;
			// MeasureType values are cast straight to PerformanceCounterType, so they must keep
			// identical numbers.
			counter.CounterType = (PerformanceCounterType)type ;
			m_counters.Add( counter ) ;

			// Average types need an AverageBase counter right after their own counter in the
			// collection.
			switch ( type )
			{
			case MeasureType.AverageTimer:
			case MeasureType.AverageCount:
				counter = new CounterCreationData() ;
				counter.CounterName = name + BASE_SUFFIX ;
				counter.CounterHelp = help + BASE_SUFFIX ;
				counter.CounterType = PerformanceCounterType.AverageBase ;
				m_counters.Add( counter ) ;
				break ;
			}
		}

		/// <summary>
		/// All counters for our category
		/// </summary>
		private CounterCreationDataCollection m_counters = new CounterCreationDataCollection() ;

		PerformanceMonitoringSettings m_settings => ServiceExtensions.Settings[SettingsType.PerformanceMonitoring] as
			   PerformanceMonitoringSettings ;
	}
}
