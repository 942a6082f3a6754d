/*
 * Persisted settings for the digital input: device index, a global enabled flag and the list of
 * pin configs. Each raises a change notification only when its value actually differs. Handlers in
 * DigitalInput react to these notifications to reprogram the hardware.
 */
using JalbeNix.ServiceRegistry;
using System.Collections.ObjectModel;
using TubeContracts.Pattern;
using AuxiliaryFunctions.Extensions;
using AuxiliaryFunctions;
using TubeContracts.Configuration;
using System.Xml.Serialization;

namespace JalbeNix.DigitalInput
{
	[StoreIn(StoreIn.UserSettings)]
	public class DigitalInputSettings : NotifyPropertyChanged, ISettings, IDigitalInputSettings
	{
		private int m_DeviceIndex;
		public int DeviceIndex
		{
			get { return m_DeviceIndex; }
			set
			{
				if (value != m_DeviceIndex)
				{
					m_DeviceIndex = value;
					NotifyPropertyChange("DeviceIndex");
				}
			}
		}

		private bool m_Enabled = true;
		public bool Enabled
		{
			get { return m_Enabled; }
			set
			{
				if (value != m_Enabled)
				{
					m_Enabled = value;
					NotifyPropertyChange("Enabled");
				}
			}
		}

		private ObservableCollection<IPinConfig> m_PinConfigs = new ObservableCollection<IPinConfig>();
		/// <summary>
		/// m_PinConfigs is never reassigned, so handlers on its CollectionChanged stay attached; a
		/// null value is ignored, and equal content raises nothing.
		/// </summary>
		public ObservableCollection<IPinConfig> PinConfigs
		{
            get { return m_PinConfigs; }
            set
            {
                if (value != null && m_PinConfigs.ContentDifferent(value))
                {
                   
                    m_PinConfigs.Assign(value);
                    NotifyPropertyChange("PinConfigs");
                }
            }
		}

		public System.Collections.Generic.IEnumerable<SettingsType> Types
		{
			get
			{
				return new[] { SettingsType.DigitalInput };
			}
		}

        /// <summary>
        /// Enabled is copied last, so DigitalInput's reaction to it already sees the new pin
        /// configs and device index. A source of any other type is ignored.
        /// </summary>
        public void Assign(object source)
        {
            DigitalInputSettings other = source as DigitalInputSettings;
            if (other != null)
            {
				PinConfigs = other.PinConfigs;
				DeviceIndex = other.DeviceIndex;
                Enabled = other.Enabled;
            }
        }

    }
}
