using System;
using System.Reflection;
using AuxiliaryFunctions ;
using AuxiliaryFunctions.CommandLineParser;
using JalbeNix.ServiceRegistry;
using NLog ;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Collections.Generic;

namespace PerformanceMonitoring
{
	/// <summary>
	/// Live service for performance monitoring
	/// </summary>
	public class PerformanceMonitoringService : IInitializableService, IPerformanceMonitoringService
	{
		private PerformanceMonitoringSettings m_settings ;
		private IStorageService Storage => ServiceExtensions.Services[ServiceType.Storage] as IStorageService ;

		public event EventHandler<EventArgs> ReadersUpdated = (e, r) => { } ;


		/// <summary>
		/// Create performance monitoring server. 
		/// </summary>
		/// <param name="category">Default category</param>
		public PerformanceMonitoringService( string category = null )
		{
			// The category is static and shared, so it affects every measure and reader created
			// afterwards.
			if ( category != null )
				MeasureCreation.Category = category ;

			// Register this instance as valid service. This allows registry requests to return
			// this instance. 
			ServiceExtensions.Register( this ) ;
		}

		/// <summary>
		/// Server is running and have access to settings and everything.
		/// 
		/// </summary>
		public bool Initialized => m_settings != null ;

		
		/// <summary>
		///  Must be ServiceType
		/// </summary>
		public ServiceType ServiceType => ServiceType.PerformanceMonitoring ;


		/// <summary>
		/// Get a new measure instance that measures events and forwards these events to the performance counter
		/// implementation. 
		/// </summary>
		/// <param name="type"></param>
		/// <param name="name"></param>
		/// <param name="unit"></param>
		/// <param name="scaling"></param>
		/// <param name="help"></param>
		/// <param name="parent"></param>
		/// <returns></returns>
		public IMeasure GetMeasure( MeasureType type, string name, string unit, double scaling, string help = null, string parent = null )
		{
			// Registering the counter in settings comes first, so a counter not yet installed
			// marks settings for recreation on the next start.
			if ( !Initialized )
				return new NullMeasure() ;
			MeasureInfo mi = m_settings.GetCounter( type, name, unit, scaling, help, parent ) ;

			// If something goes wrong we return a null measure so we can gur safely.
			if ( !PerformanceCounterCategory.Exists(MeasureCreation.Category) || !PerformanceCounterCategory.CounterExists(name, MeasureCreation.Category) )
			{
				// Error handling.
				return new NullMeasure() ;  // Dummy that does nothing.
			}

			// Hack, the GetMeasure method should not depend on concrete measurement types, 
			// instead it should take a Measure Definition structure which is 
			// type, name.....
			try
			{
				switch ( type )
				{
				case MeasureType.NumberOfItems:
				case MeasureType.RateOfCountsPerSecond:
					return new Measure( name ) ;

				case MeasureType.AverageTimer:
					return new MeasureTime( name ) ;

				case MeasureType.AverageCount:
					return new MeasureAverage( name ) ;

				default:
					log.Warn("Unknown measurement type {0} for {1}/{2}", type, MeasureCreation.Category, name) ;
					return new NullMeasure() ;
				}
			}
			catch ( Exception e )
			{
				log.Warn( e, "Couldn't open measurement {0}/{1}", MeasureCreation.Category, name ) ;
				// Error handling
				return new NullMeasure() ;
			}
		}

		/// <summary>
		/// Create instance that can read the given counter
		/// </summary>
		/// <param name="measureItem"></param>
		/// <returns></returns>
		public IMeasureReader GetMeasureReader( MeasureItem measureItem )
		{
			// Possible cases:
			// 1. counter not existing
			// 2. category is our category
			// 3. counter of other category
			// 4. counter of other category and not existing


			if ( (measureItem.Category != null && PerformanceCounterCategory.Exists( measureItem.Category ) && PerformanceCounterCategory.CounterExists(measureItem.Name, measureItem.Category) ))
			{
				// all ok: someone requested a particular reader on the category and that counter exists.
			}
			else if ( measureItem.Category == null && PerformanceCounterCategory.Exists( MeasureCreation.Category )
										&& PerformanceCounterCategory.CounterExists(measureItem.Name, MeasureCreation.Category) )
			{
				// all ok: someone requested to any category that no specific category. The default category
				// has the counter that is requested.
			}
			else if ( measureItem.Category != null && (!PerformanceCounterCategory.Exists( measureItem.Category )
								|| !PerformanceCounterCategory.CounterExists(measureItem.Name, measureItem.Category) ) )
			{
				// something is wrong: a category was explicitly requested but the category or counter doesn't exist
					var reader = new NullMeasureReader( measureItem.Name, measureItem.Category) ;
						log.Warn("Performance counter not existing {0}/{1}", reader.Category, reader.Name) ;
					return reader ;
			}
			else
			{
				// something is wrong: no category was requested but our default category doesn't contain the
				// requested counter.
				var reader = new NullMeasureReader( measureItem.Name, measureItem.Category) ;
					log.Warn("Performance counter not existing {0}/{1}", reader.Category, reader.Name) ;
				return reader ;
			}

			try
			{
				// Constructing can still fail, for example on access rights, and a
				// NullMeasureReader is returned then.
				return new MeasureReader( measureItem ) ;
			}
			catch ( Exception e )
			{					
				// The measurement doesn't exist. We take a shortcut that is not very
				// clean: We can only show known measurements yet. Thus, we can double
				// check.
				var reader = new NullMeasureReader( measureItem.Name, measureItem.Category) ;
				log.Warn(e, "Couldn't open measurement reader {0}/{1}", reader.Category, reader.Name) ;
				return reader ;
			}
		}

		private void Recreate( )
		{
			var creator = new MeasureCreation() ;
			// Uninstall has to run first, because Create fails if the category already exists.
			creator.Uninstall() ;
			creator.Install() ;
		}

		/// <summary>
		/// Remove old performance counters and set up new ones.
		/// </summary>
		public void Initialize( )
		{
			if ( Initialized )
				return ;

			// Settings may not be available yet; Initialize then leaves the service uninitialized
			// and does nothing more.
			m_settings = ServiceExtensions.Settings?[SettingsType.PerformanceMonitoring]
				        as PerformanceMonitoringSettings ;

			if ( Initialized )
			{
				// Forwards the shared reader timer to this instance's event.
				MeasureReader.ReadersUpdated += UpdateReaders ;
				if ( m_settings.Recreate && m_settings.MeasureInfos.Length > 0
											  && !CommandLineParser.Arguments.Instance["SuppressPerformanceCounters"].IsSet )
				{

					// Creating categories needs administrator rights; without them the program is
					// started again with an extra argument and waited for.
					if ( new WindowsPrincipal( WindowsIdentity.GetCurrent() ).IsInRole( WindowsBuiltInRole.Administrator ) )
					{
						// Blocks for 20 seconds before recreating, on whichever thread calls
						// Initialize.
						Thread.Sleep( 20000 ) ;
						// We are already running as administrator.... great
						Recreate( ) ;
						m_settings.Recreate = false ;
						Storage.JobStorage.Save( m_settings ) ;
					}
					else
					{
						var args1 = new List<string>( CommandLineParser.Arguments.Instance.Args ) ;
						args1.Add( "/InstallPerformanceCounters" ) ;
						var exitCode1 = Processes.RunAndWait( Assembly.GetEntryAssembly().Location, args1.ToArray(), true ) ;
						if ( exitCode1 != 0 )
						{
							log.Warn( "Creation of performance counters returned error code {0}", exitCode1 ) ;
						}
						else
						{
							// The flag is cleared and saved only after the elevated run succeeds,
							// so a failure retries on the next start.
							m_settings.Recreate = false ;
							Storage.JobStorage.Save( m_settings ) ;
						}
					}
				}
			}
		}

		private void UpdateReaders()
		{
			ReadersUpdated(this, EventArgs.Empty );
		}

		/// <summary>
		/// Static entry point; returns a NullMeasure when the live service is not the registered
		/// one.
		/// </summary>
		public static IMeasure GetMeasureForNative( MeasureType type, string name, string unit, double scaling, string help = null, string parent = null )
		{
			var serviceT = ServiceExtensions.Services[ServiceType.PerformanceMonitoring] as PerformanceMonitoringService ;
			if ( serviceT != null )
			{
				return serviceT.GetMeasure( type, name, unit, scaling, help, parent ) ;
			}

			return new NullMeasure() as IMeasure ;
		}

		private static NLog.Logger log = LogManager.GetCurrentClassLogger() ;
	}
}
