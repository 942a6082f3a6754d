/*
 * Wraps one pin config as a grid row: each property reads and writes the pin directly, and the
 * pin's PropertyChanged is raised again under the same name so that bindings refresh. The
 * parameter view is built from the pin's FunctionConfig when the row is created, and rebuilt
 * whenever the pin reports that FunctionConfig changed.
 */
using System;
using System.ComponentModel;
using JalbeNix.DigitalInput.UI.Views;
using TubeContracts.Configuration;
using TubeContracts.Pattern;

namespace JalbeNix.DigitalInput.UI.ViewModels
{
    /// <summary>
    /// One row of the pin grid: the pin's settings, written straight through to the pin, and the
    /// view for the parameters of its function (none for defect classification).
    /// </summary>
    public class PinConfigViewModel : NotifyPropertyChanged
    {
        private readonly IPinConfig m_PinConfig;

        public PinConfigViewModel(IPinConfig pinConfig)
        {
            m_PinConfig = pinConfig;
            m_PinConfig.PropertyChanged += OnPinConfigChanged;
            View = CreateView();
        }

        public int Channel => m_PinConfig.Channel;

        public bool Enabled
        {
            get { return m_PinConfig.Enabled; }
            set { m_PinConfig.Enabled = value; }
        }

        public Triggers Trigger
        {
            get { return m_PinConfig.Trigger; }
            set { m_PinConfig.Trigger = value; }
        }

        public Functions Function
        {
            get { return m_PinConfig.Function; }
            set { m_PinConfig.Function = value; }
        }

        public Array Triggers => Enum.GetValues(typeof(Triggers));

        public Array Functions => Enum.GetValues(typeof(Functions));

        public object View { get; private set; }

        private object CreateView()
        {
            // The colored case must come first, or a config that implements both interfaces would
            // get the plain distance view. Any other config, including null, gives no view.
            switch (m_PinConfig.FunctionConfig)
            {
                case IColoredDistanceConfig colored:
                    return new ColoredDistanceConfigView(new ColoredDistanceFunctionConfigViewModel(colored));
                case IDistanceConfig distance:
                    return new DistanceConfigView(distance);
                default:
                    return null;
            }
        }

        private void OnPinConfigChanged(object sender, PropertyChangedEventArgs e)
        {
            // Names are passed on unchanged, so a binding refreshes only when its property here
            // has the same name as on the pin.
            NotifyPropertyChange(e.PropertyName);
            // Changing Function alone keeps the old view until the pin itself reports a new
            // FunctionConfig.
            if (e.PropertyName == "FunctionConfig")
            {
                View = CreateView();
                NotifyPropertyChange("View");
            }
        }
    }
}
