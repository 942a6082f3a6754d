/*
 * Gives the roll-map colours dialog its title and commands, and shows the colour settings taken
 * from the settings registry. Ok and Cancel both only raise RequestClose, and nothing in this
 * class saves or reverts the settings.
 */
using System;
using System.Windows.Input;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeWpfControls.Commands;

namespace JalbeNix.UI.Settings.Colors
{
    /// <summary>
    /// The roll-map colours dialog over the roll-map colour settings.
    /// </summary>
    public class RollMapColorsViewModel : NotifyPropertyChanged, IViewModelBase
    {
        public RollMapColorsViewModel()
        {
            Ok = new ActionCommand(p => RequestClose());
            Cancel = new ActionCommand(p => RequestClose());
        }

        /// <summary>
        /// Fetched on every read, and null when the registry entry is missing or is not an
        /// IRollMapColorsSettings.
        /// </summary>
        public IRollMapColorsSettings Settings => ServiceExtensions.Settings[SettingsType.RollMapColors] as IRollMapColorsSettings;

        public string Title => "Roll Map Colors";

        public bool Topmost => true;

        public event Action RequestClose = () => { };

        public ICommand Ok { get; }

        public ICommand Cancel { get; }
    }
}
