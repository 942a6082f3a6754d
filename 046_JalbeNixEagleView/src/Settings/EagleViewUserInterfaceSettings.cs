using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using TubeContracts.Pattern;

namespace JalbeNix.EagleView.Settings
{
    /// <summary>
    /// The user interface settings of the traversing (EagleView) camera. Only the shape the legacy settings migration uses:
    /// nqSystemSettingTraversingCamera holds one as a section of the old SystemSettings.xml, and
    /// nqSystemSettings.RemoveObsoleteSettings assigns it to the store's object of this type.
    /// </summary>
    public class EagleViewUserInterfaceSettings : NotifyPropertyChanged, ISettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.EagleViewUserInterface };
    }
}
