using JalbeNix.ServiceRegistry;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalbeNix.DeltaE.Configuration
{
    /// <summary>
    /// Switches the delta E check on and sets the colour difference a zone may have from its
    /// reference.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class DeltaESettings : IInitializableSettings
    {
        public static DeltaESettings Instance => ServiceExtensions.Settings[SettingsType.DeltaE] as DeltaESettings;

        public IEnumerable<SettingsType> Types => new[] { SettingsType.DeltaE };

        private bool m_Enabled;
        public bool Enabled
        {
            get => m_Enabled;
            set { if (value != m_Enabled) { m_Enabled = value; NotifyPropertyChange(); } }
        }

        private double m_Tolerance = 3.0;
        /// <summary>
        /// The largest CIE76 colour difference (delta E*ab) of a zone that still passes.
        /// </summary>
        public double Tolerance
        {
            get => m_Tolerance;
            set { if (value != m_Tolerance) { m_Tolerance = value; NotifyPropertyChange(); } }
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
