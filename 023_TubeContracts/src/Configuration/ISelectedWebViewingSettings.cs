/*
 * The web viewing settings, plus the name of the settings set in use, with change notification.
 */
using System.ComponentModel;

namespace TubeContracts.Configuration
{
    public interface ISelectedWebViewingSettings : IWebViewingSettings, INotifyPropertyChanged
    {
        string CurrentSettingsSet { get; set; }
    }//for viewing logic wrapper
}
