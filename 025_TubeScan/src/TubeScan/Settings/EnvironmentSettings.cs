/*
 * Holds two environment settings, a shutdown command string and a tick count, and raises a
 * property-change notification when either changes. Assign copies both values from another
 * IEnvironmentSettings.
 */
using System;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Pattern;


namespace TubeScan.Settings
{
	[StoreIn(StoreIn.Both)]
	public class EnvironmentSettings : NotifyPropertyChanged, ISettings, IEnvironmentSettings
    {
		private string m_ShutDownCommandString = "-s -f -t 00";
		public string ShutDownCommandString
		{
			get { return m_ShutDownCommandString; }
			set
			{
				// Assigning an equal value raises no notification, so an Assign with unchanged
				// values stays silent.
				if (value != m_ShutDownCommandString)
				{
					m_ShutDownCommandString = value;
					NotifyPropertyChange("ShutDownCommandString");
				}
			}
		}
		
		private long m_SaveTicks = DateTime.MinValue.Ticks;

		public long SaveTicks
		{
			get { return m_SaveTicks; }
			set
			{
				if (value != m_SaveTicks)
				{
					m_SaveTicks = value;
					NotifyPropertyChange("SaveTicks");
				}
			}
		}

		#region ISettings

		public System.Collections.Generic.IEnumerable<SettingsType> Types
		{
			get
			{
				// A new single-entry array is returned on each read.
				return new SettingsType[]{SettingsType.Environment};
			}
		}

		public void Assign(object source)
		{
			// A null source, or one that does not implement IEnvironmentSettings, is ignored and
			// both values are left unchanged.
			var s = source as IEnvironmentSettings;
			if(null != s)
			{
				this.ShutDownCommandString = s.ShutDownCommandString;
				this.SaveTicks = s.SaveTicks;
			}
		}
		#endregion
	}
}
