/*
 * Settings that raise PropertyChanged and need an explicit Initialize call, with Initialized
 * reporting whether it has run.
 */
using System.ComponentModel;
using TubeContracts.Configuration;

namespace JalbeNix.ServiceRegistry
{
    public interface IInitializableSettings : ISettings, INotifyPropertyChanged
    {
        bool Initialized { get; }

        void Initialize();
    }
}
