/*
 * Code-behind for the digital input settings view; its Title is Descriptions.SettingsTitle, the
 * same text its view model returns.
 */
using System.Windows.Controls;
using TubeContracts.MVVM;
using TubeWpfControls;
using JalbeNix.DigitalInput.Resources;

namespace JalbeNix.DigitalInput.UI.Views
{
    /// <summary>
    /// Interaction logic for DigitalInputSettingsView.xaml
    /// </summary>
    public partial class DigitalInputSettingsView : NotifyingUserControl, IViewBase
    {
        public DigitalInputSettingsView()
        {
            InitializeComponent();
        }


        public string Title
        {
            get { return Descriptions.SettingsTitle; }
        }
    }
}
