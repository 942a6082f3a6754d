/*
 * Lets the user edit the four roll-map defect colors through bindable properties that read and
 * write a settings object fetched from the service registry. The control becomes its own
 * DataContext and offers a command that restores the default colors. It also forwards the
 * settings' change notifications for the color properties so its bindings refresh.
 */
using System.Windows.Controls;
using TubeSystem.Workflow;
using System.ComponentModel;
using System.Windows.Media;
using TubeContracts.Configuration;
using TubeWpfControls.Commands;
using TubeWpfControls.Extensions;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.QLink.UI.Settings
{
    /// <summary>
    /// user control for controlling the settings of rollmap defects 
    /// </summary>
    public partial class RollMapColorsControl : TubeWpfControls.NotifyingUserControl
    {
        /// <summary>
        /// command to restore colors
        /// </summary>
        public ActionCommand CommandRestoreColors { get; private set; }

        /// <summary>
        /// The cast uses 'as', so this is null when the registered settings do not implement
        /// IRollMapColorsSettings.
        /// </summary>
        private IRollMapColorsSettings m_RollMapColorsSettings = ServiceExtensions.Settings[SettingsType.QLinkEditorRollMap] as IRollMapColorsSettings;
        /// <summary>
        /// default ctor
        /// </summary>
        public RollMapColorsControl()
        {
            InitializeComponent();
            // Wiring is skipped in the designer and when a parent already supplies roll-map
            // settings as DataContext. In that case bindings go to that object instead.
            if (!this.InVisualStudio() && !(this.DataContext is IQLinkEditorRollMapSettings))
            {
                this.DataContext = this;
               
                this.CommandRestoreColors = new ActionCommand((p) => m_RollMapColorsSettings.RestoreToDefaults());
                m_RollMapColorsSettings.PropertyChanged += RollMapColorsSettingsChanged;

            }
        }

        private void RollMapColorsSettingsChanged(object sender, PropertyChangedEventArgs e)
        {
            // The control's properties share their names with the settings properties, so each
            // name is forwarded unchanged. Changes to any other settings property are ignored.
            switch(e.PropertyName)
            {
                case nameof(IRollMapColorsSettings.AcceptedDefectColor):
                case nameof(IRollMapColorsSettings.SmallDefectColor):
                case nameof(IRollMapColorsSettings.MediumDefectColor):
                case nameof(IRollMapColorsSettings.LargeDefectColor):
                    NotifyPropertyChanged(e.PropertyName);
                    break;
            }
        }

        /// <summary>
        /// color of defect
        /// </summary>
        public Color SmallDefectColor { get=>m_RollMapColorsSettings.SmallDefectColor;
            set
            {
                // The setters raise no notification themselves. Bindings refresh only when the
                // settings object raises PropertyChanged, which the handler above forwards.
                m_RollMapColorsSettings.SmallDefectColor = value;
                
            } 
        }
        public Color MediumDefectColor
        {
            get => m_RollMapColorsSettings.MediumDefectColor;
            set
            {
                m_RollMapColorsSettings.MediumDefectColor = value;

            }
        }

        public Color LargeDefectColor
        {
            get => m_RollMapColorsSettings.LargeDefectColor;
            set
            {
                m_RollMapColorsSettings.LargeDefectColor = value;

            }
        }

        public Color AcceptedDefectColor
        {
            get => m_RollMapColorsSettings.AcceptedDefectColor;
            set
            {
                m_RollMapColorsSettings.AcceptedDefectColor = value;

            }
        }
    }
}
