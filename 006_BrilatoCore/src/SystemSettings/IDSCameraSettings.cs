using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using TubeContracts.Pattern;

namespace Brilato.Core.SystemSettings
{
    /// <summary>
    /// Settings of the IDS (uEye) cameras: the master gain and the gain boost of each camera, by
    /// camera index, as strings. The legacy migration moves CameraMasterGains and CameraGainBoosts
    /// of the old SystemSettings.xml here.
    /// </summary>
    [StoreIn(StoreIn.System)]
    public class IDSCameraSettings : NotifyPropertyChanged, ISettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.IDSCamera };

        private List<string> m_MasterGains = new List<string>();
        public List<string> MasterGains
        {
            get => m_MasterGains;
            set => SetProperty(ref m_MasterGains, value);
        }

        private List<string> m_GainBoosts = new List<string>();
        public List<string> GainBoosts
        {
            get => m_GainBoosts;
            set => SetProperty(ref m_GainBoosts, value);
        }
    }
}
