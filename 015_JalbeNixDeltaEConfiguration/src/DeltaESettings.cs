using JalbeNix.ServiceRegistry;
using System.Collections.Generic;

namespace JalbeNix.DeltaE.Configuration
{
    /// <summary>
    /// Switches the delta E check on and sets the colour difference a zone may have from its
    /// reference.
    /// </summary>
    [StoreIn(StoreIn.VersionControlled)]
    public class DeltaESettings : TubeContracts.Pattern.NotifyPropertyChanged, IInitializableSettings
    {
        public static DeltaESettings Instance => ServiceExtensions.Settings[SettingsType.DeltaE] as DeltaESettings;

        public IEnumerable<SettingsType> Types => new[] { SettingsType.DeltaE };

        private bool m_Enabled;
        public bool Enabled
        {
            get => m_Enabled;
            set => SetProperty(ref m_Enabled, value);
        }

        private double m_Tolerance = 3.0;
        /// <summary>
        /// The largest CIE76 colour difference (delta E*ab) of a zone that still passes.
        /// </summary>
        public double Tolerance
        {
            get => m_Tolerance;
            set => SetProperty(ref m_Tolerance, value);
        }

        public bool Initialized => true;

        public void Initialize() { }
    }
}
