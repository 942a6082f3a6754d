namespace JalbeNix.ServiceRegistry
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// Base of the value snapshots that settings hand out by Clone(): a clone is not registered
    /// and never changes, so it fills no settings slot and raises no PropertyChanged.
    /// </summary>
    public abstract class BaseSettingsClone : ISettings
    {
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }

        public IEnumerable<SettingsType> Types => Enumerable.Empty<SettingsType>();
    }
}
