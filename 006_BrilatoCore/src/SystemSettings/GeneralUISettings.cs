/*
 * Database-stored UI settings registered under a single settings type. The class declares no
 * values of its own, only the copying and change-notification plumbing.
 */
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Brilato.Core.SystemSettings
{
    [StoreIn(StoreIn.Database)]
    public class GeneralUISettings : ISettings, INotifyPropertyChanged
    {
        public System.Collections.Generic.IEnumerable<SettingsType> Types => Type;
        /// <summary>
        /// A new one-element array is built on each access; Types exposes the same sequence.
        /// </summary>
        public SettingsType[] Type => new SettingsType[] { SettingsType.System_GeneralUISettings};

        /// <summary>
        /// The empty handler lets PropertyChanged be raised without a null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        public GeneralUISettings() { }

        /// <summary>
        /// Copies values from another GeneralUISettings by reflection; a null source or any other
        /// type is ignored.
        /// </summary>
        public void Assign(object source)
        {
            GeneralUISettings settings = source as GeneralUISettings;

            if (settings != null)
                Reflection.AssignFromOther(settings, this);
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no argument is passed.
        /// </summary>
        void NotifyPropertyChange([CallerMemberName] string propertyName = "")
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
