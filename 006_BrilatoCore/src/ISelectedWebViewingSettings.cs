/*
 * Extends the web-viewing settings contract with a string naming the current settings set.
 */
using System.ComponentModel;

namespace Brilato.Core
{
    public interface ISelectedWebViewingSettings : IWebViewingSettings, INotifyPropertyChanged
    {
        string CurrentSettingsSet { get; set; }
    }
}
