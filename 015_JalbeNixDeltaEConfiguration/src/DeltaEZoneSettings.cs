/*
 * Holds the list of delta-E zones as a settings object registered under one settings type and
 * fetched through the static Instance lookup. Assigning Zones replaces the list and raises
 * PropertyChanged only when ZonesHaveChanged finds a different count or an unequal element at some
 * position. Initialized depends only on whether the configuration files settings entry is
 * registered, and Initialize does nothing.
 */
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TubeContracts.Configuration;
using TubeContracts.Inspection.Features.DeltaE;

namespace JalbeNix.DeltaE.Configuration
{
    [StoreIn(StoreIn.VersionControlled)]
    [ObsoleteFileName("DeltaE_DeltaEZoneSettings.xml")]
    public class DeltaEZoneSettings : INotifyPropertyChanged, IInitializableSettings, IDeltaEZoneSettings
    {
        public static DeltaEZoneSettings Instance
        {
            get
            {
                // The as cast yields null when the registered entry is missing or is some other
                // type.
                return ServiceExtensions.Settings[SettingsType.DeltaEZoneSettings_20210528] as DeltaEZoneSettings;
            }
        }
        public IEnumerable<SettingsType> Types
        {
            get { return new SettingsType[] { SettingsType.DeltaEZoneSettings_20210528 }; }
        }
        List<IDeltaEZoneData> m_Zones = new List<IDeltaEZoneData>();
        public List<IDeltaEZoneData> Zones
        {
            // A null backing list is replaced by an empty one on read, so callers never see null
            // here.
            get { if (m_Zones == null) { m_Zones = new List<IDeltaEZoneData>(); } return m_Zones; }
            set
            {
                // Assigning an equal list keeps the existing instance and raises no event.
                if (ZonesHaveChanged(value))
                {
                    m_Zones = value;
                    NotifyPropertyChange();
                }
            }
        }
        public bool Initialized
        {
            get { return ServiceExtensions.Settings[SettingsType.ConfigurationFiles_20260218] != null; }
        }
        /// <summary>
        /// Starts with an empty handler so NotifyPropertyChange can raise the event without a null
        /// check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };
        /// <summary>
        /// CallerMemberName supplies "Zones" when called from that setter.
        /// </summary>
        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        private bool ZonesHaveChanged(List<IDeltaEZoneData> zones)
        {
            if (Zones == null && zones == null) { return false; }
            if (Zones == null && zones != null) { return true; }
            if (Zones != null && zones == null) { return true; }
            // Example: an existing list of 3 against a new list of 2 counts as a change without
            // comparing any elements.
            if (zones.Count != Zones.Count) { return true; }
            for (int i = 0; i < zones.Count; ++i)
            {
                // Compares position by position, so the same zones in another order count as a
                // change.
                if (!(Zones[i] as DeltaEZoneData).Equals(zones[i] as DeltaEZoneData)) { return true; }
            }
            return false;
        }

        public void Initialize() { }
    }
}
