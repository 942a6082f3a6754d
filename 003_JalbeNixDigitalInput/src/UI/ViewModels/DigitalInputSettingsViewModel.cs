/*
 * View model for the digital input settings page. It wraps each pin config from the shared
 * settings in a PinConfigViewModel and rebuilds that whole list when the pin collection changes.
 * ShowAdditionalSettingsColumn is true exactly when at least one pin view model has a non-null
 * View.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Collections.ObjectModel;
using TubeContracts.MVVM;
using TubeContracts.Pattern;
using TubeContracts.Configuration;
using System.Linq;
using JalbeNix.ServiceRegistry;
using JalbeNix.DigitalInput.Resources;
using System.Collections.Specialized;

namespace JalbeNix.DigitalInput.UI.ViewModels
{
    public class DigitalInputSettingsViewModel : NotifyPropertyChanged, IViewModelBase
	{
		/// <summary>
		/// Looked up once from the service registry when the object is created; a missing entry
		/// leaves it null, and the constructor then throws on first use.
		/// </summary>
		private IDigitalInputSettings m_DigitalInputSettings = ServiceExtensions.Settings[SettingsType.DigitalInput] as IDigitalInputSettings;

        /// <summary>
        /// Starts with an empty handler, so raising it never needs a null check.
        /// </summary>
        public event Action RequestClose = delegate { };

        public DigitalInputSettingsViewModel()
        {
			PinConfigs = GetViewModelCollection();
			ShowAdditionalSettingsColumn = PinConfigs.Any(p => p.View != null);
			m_DigitalInputSettings.PinConfigs.CollectionChanged += OnPinConfigsCollectionChanged;
		}

		/// <summary>
		/// PinConfigs is a private-set auto-property with no notification of its own, so the change
		/// is raised by hand after the rebuild.
		/// </summary>
		private void OnPinConfigsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			PinConfigs = GetViewModelCollection();
			NotifyPropertyChange("PinConfigs");
			ShowAdditionalSettingsColumn = PinConfigs.Any(p => p.View != null);
		}

		private bool m_ShowAdditionalSettingsColumn;
		public bool ShowAdditionalSettingsColumn
		{
			get { return m_ShowAdditionalSettingsColumn; }
			set
			{
				if (value != m_ShowAdditionalSettingsColumn)
				{
					m_ShowAdditionalSettingsColumn = value;
					NotifyPropertyChange("ShowAdditionalSettingsColumn");
				}
			}
		}

		public ICommand Ok
        {
            get { throw new NotImplementedException(); }
        }

        public ICommand Cancel
        {
            get { throw new NotImplementedException(); }
        }

        public string Title
        {
            get { return Descriptions.SettingsTitle; }
        }


        public ObservableCollection<PinConfigViewModel> PinConfigs { get; private set; }

        public bool Topmost
        {
            get { return false; }
        }

        /// <summary>
        /// Each view model gets the View watcher before it is added, in the same order as the
        /// settings list.
        /// </summary>
        private ObservableCollection<PinConfigViewModel> GetViewModelCollection()
        {
            ObservableCollection<PinConfigViewModel> pinConfigViewModels = new ObservableCollection<PinConfigViewModel>();
            foreach (IPinConfig pinConfig in m_DigitalInputSettings.PinConfigs)
            {
                var vm = new PinConfigViewModel(pinConfig);
				vm.PropertyChanged += OnPinConfigPropertyChanged;
                pinConfigViewModels.Add(vm);
            }
            return pinConfigViewModels;
        }

		/// <summary>
		/// Only View changes can alter the column flag, which is then recomputed over all pins.
		/// </summary>
		private void OnPinConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "View")
			{
				ShowAdditionalSettingsColumn = PinConfigs.Any(p => p.View != null);
			}
		}
    }
}
