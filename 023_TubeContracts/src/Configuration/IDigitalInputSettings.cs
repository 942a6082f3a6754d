/*
 * Declares a change-notifying settings contract for one digital input device and its pin
 * configurations, plus a colour enum.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TubeContracts.Configuration
{
    public interface IDigitalInputSettings : INotifyPropertyChanged
    {
        int DeviceIndex { get; set; }
        ObservableCollection<IPinConfig> PinConfigs { get; set; }
        bool Enabled { get; set; }
    }

    public enum DigitalFlagType
    {
        Red,
        Green,
        Yellow,
        /// <summary>
        /// These three aliases share the values of Red, Green and Yellow, so each alias compares
        /// equal to its colour.
        /// </summary>
        IdColor = Red,
        KeyColor = Green,
        CertainColor = Yellow
    }
}
