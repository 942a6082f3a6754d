/*
 * Holds two settings objects in version-controlled storage, each registered for one SettingsType:
 * a switch for the barcode check and the job's list of barcode zones. Neither one needs setup, so
 * Initialized is always true and Initialize does nothing.
 */
using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using TubeContracts.Inspection.Features.Barcode;

namespace Brilato.Core
{
    /// <summary>
    /// Switches the barcode check on.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class BarcodeSettings : TubeContracts.Pattern.NotifyPropertyChanged, IInitializableSettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.Barcode };

        private bool m_Enabled;
        public bool Enabled
        {
            get => m_Enabled;
            set => SetProperty(ref m_Enabled, value);
        }

        public bool Initialized => true;

        public void Initialize() { }
    }

    /// <summary>
    /// The barcode zones of the job.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class BarcodeZoneSettings : TubeContracts.Pattern.NotifyPropertyChanged, IInitializableSettings, IBarcodeZoneSettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.BarcodeZones };

        private List<IBarcodeZoneData> m_Zones = new List<IBarcodeZoneData>();
        public List<IBarcodeZoneData> Zones
        {
            get => m_Zones;
            // Assigning null stores an empty list, so Zones is never null. Adding or removing
            // zones inside the list raises no notification.
            set { m_Zones = value ?? new List<IBarcodeZoneData>(); NotifyPropertyChange(); }
        }

        public bool Initialized => true;

        public void Initialize() { }
    }
}
