/*
 * Holds user-scoped counter definitions keyed by name, plus a flag asking for the counters to be
 * rebuilt on next start. GetCounter registers a definition, and whenever that definition is new or
 * changed it raises the flag and saves the settings through the storage service.
 */
using System ;
using System.Collections.Generic ;
using System.ComponentModel ;
using System.Linq ;
using JalbeNix.ServiceRegistry ;
using TubeContracts.Pattern ;

namespace PerformanceMonitoring
{
	[StoreInAttribute(StoreIn.User)]
	public class PerformanceMonitoringSettings : NotifyPropertyChanged, ISettings
	{
		private Dictionary<string, MeasureInfo> m_counters = new Dictionary<string, MeasureInfo>() ;
		private bool m_Recreate = true ;


		public MeasureInfo[] MeasureInfos
		{
			get => m_counters.Values.ToArray() ;
			set {
				m_counters.Clear() ;
				foreach ( var mi in value )
				{
					// Null entries are skipped; two entries with the same Name make Dictionary.Add
					// throw.
					if ( mi != null )
						m_counters.Add( mi.Name, mi ) ;
				}
			}
		}

		[Description("Rebuild performance counters on next start.")]
		public bool Recreate {
			get => m_Recreate ;
			set {
				if ( value != m_Recreate )
				{
					m_Recreate = value ;
					NotifyPropertyChange( nameof(Recreate) ) ;
				}
			}
		}


		public IEnumerable<SettingsType> Types => new[] { SettingsType.PerformanceMonitoring } ;

		public MeasureInfo GetCounter( MeasureType type, string name, string unit, double scaling, string help = null, string parent = null )
		{
			var counter = new MeasureInfo() {Type = type, Name = name, Unit = unit, Scaling = scaling, Help = help, Parent = parent } ;

			// The stored entry is reused only when Type, Name, Help, Unit and Scaling all match. A
			// different Parent alone counts as no change.
			if ( m_counters.ContainsKey( name ) && counter.Equals( m_counters[name] ) )
				return m_counters[name] ;

			// Flag settings for persistency and request storage
			m_counters[name] = counter ;
			// Any new or changed definition marks the counters for rebuild before the settings are
			// saved.
			Recreate = true ;
			Storage.JobStorage.Save( this ) ;

			// done.
			return counter ;
		}

		public MeasureInfo GetMeasureInfo( string name )
		{
			return m_counters.ContainsKey( name ) ? m_counters[name] : null ;
		}

		private IStorageService Storage => ServiceExtensions.Services[ServiceType.Storage] as IStorageService ;
	}
}
