using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TubeContracts.Inspection.Features.Barcode;

namespace Brilato.Core
{
    /// <summary>
    /// Switches the barcode check on.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class BarcodeSettings : IInitializableSettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.Barcode };

        private bool m_Enabled;
        public bool Enabled
        {
            get => m_Enabled;
            set { if (value != m_Enabled) { m_Enabled = value; NotifyPropertyChange(); } }
        }

        public bool Initialized => true;

        public void Initialize() { }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The barcode zones of the job.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class BarcodeZoneSettings : IInitializableSettings, IBarcodeZoneSettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.BarcodeZones };

        private List<IBarcodeZoneData> m_Zones = new List<IBarcodeZoneData>();
        public List<IBarcodeZoneData> Zones
        {
            get => m_Zones;
            set { m_Zones = value ?? new List<IBarcodeZoneData>(); NotifyPropertyChange(); }
        }

        public bool Initialized => true;

        public void Initialize() { }

        public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };

        private void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
