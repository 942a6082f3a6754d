/*
 * Bindable wrapper around a colored distance config for the settings UI. Reads go straight to the
 * wrapped config. Setters write through and raise this object's own notification only when the
 * value differs. Changes made on the config directly are not relayed.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using TubeContracts.Configuration;
using TubeContracts.Pattern;
using Xceed.Wpf.Toolkit;

namespace JalbeNix.DigitalInput.UI.ViewModels
{
    class ColoredDistanceFunctionConfigViewModel : NotifyPropertyChanged, IColoredDistanceConfig
    {
        private IColoredDistanceConfig m_Config;

        /// <summary>
        /// The config is stored as given and read on every property access.
        /// </summary>
        public ColoredDistanceFunctionConfigViewModel(IColoredDistanceConfig config)
        {
            m_Config = config;
        }

        public double DistanceMM
        {
            get { return m_Config.DistanceMM; }
            set
            {
                if (value != m_Config.DistanceMM)
                {
                    m_Config.DistanceMM = value;
                    NotifyPropertyChange("DistanceMM");
                }
            }
        }

        public Functions Function
        {
            get { return m_Config.Function; }
        }

        public int RequiredParameters
        {
            get { return m_Config.RequiredParameters; }
        }

        public Color Color
        {
            get { return m_Config.Color; }
            set
            {
                if (value != m_Config.Color)
                {
                    m_Config.Color = value;
                    NotifyPropertyChange("Color");
                }
            }
        }

        public string ToText()
        {
            return m_Config.ToText();
        }

        /// <summary>
        /// A new collection is built on every read, always with the same four entries.
        /// </summary>
        public ObservableCollection<ColorItem> AvailableColors
        {
            get
            {
                var ret = new ObservableCollection<ColorItem>();
                ret.Add(new ColorItem(Colors.Red, "Red"));
                ret.Add(new ColorItem(Colors.Green, "Green"));
                ret.Add(new ColorItem(Colors.Blue, "Blue"));
                ret.Add(new ColorItem(Colors.Black, "Black"));
                return ret;
            }
        }
    }
}
