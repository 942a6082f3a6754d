/*
 * Holds the roll-map settings for the settings dialog and opens the colours and defect-category
 * filter dialogs through the MVVM service. Both the service and the settings are looked up in the
 * service registry on each access, not stored.
 */
using System;
using System.Windows.Input;
using JalbeNix.RollMap.UI.Settings.Filter;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeWpfControls.Commands;

namespace JalbeNix.UI.Settings.Colors
{
    /// <summary>
    /// The roll-map settings dialog: the roll-map settings, and the way to the colours and the
    /// defect-category filter (their views are mapped by the roll-map window).
    /// </summary>
    public class RollMapSettingsViewModel : NotifyPropertyChanged, IViewModelBase
    {
        public RollMapSettingsViewModel()
        {
            // Ok and Cancel do the same thing here: each only raises RequestClose and writes
            // nothing itself.
            Ok = new ActionCommand(p => RequestClose());
            Cancel = new ActionCommand(p => RequestClose());
            ShowColors = new ActionCommand(p => MVVMService.ShowDialog(new RollMapColorsViewModel()));
            ShowDefectCategoryFilter = new ActionCommand(p => MVVMService.ShowDialog(new DefectCategoryFilterViewModel()));
        }

        /// <summary>
        /// The `as` cast gives null when the registered MVVM service is not an IMVVMService, and
        /// ShowColors or ShowDefectCategoryFilter would then fail when run.
        /// </summary>
        private static IMVVMService MVVMService => ServiceExtensions.Services[ServiceType.MVVM] as IMVVMService;

        public IRollMapSettings Settings => ServiceExtensions.Settings[SettingsType.RollMap] as IRollMapSettings;

        public string Title => "Roll Map Settings";

        public bool Topmost => true;

        /// <summary>
        /// Starting with an empty handler lets RequestClose be raised with no subscriber.
        /// </summary>
        public event Action RequestClose = () => { };

        public ICommand Ok { get; }

        public ICommand Cancel { get; }

        public ICommand ShowColors { get; }

        public ICommand ShowDefectCategoryFilter { get; }
    }
}
