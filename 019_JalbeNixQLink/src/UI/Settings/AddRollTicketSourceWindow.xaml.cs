/*
 * Topmost window for adding a roll ticket source, bound to the given view model.
 */
using System.Windows.Forms.Integration;
using Brilato.Core;
using TubeWpfControls;

namespace JalbeNix.QLink.UI.Settings
{
    /// <summary>
    /// Interaction logic for AddRollTicketSourceWindow.xaml
    /// </summary>
    public partial class AddRollTicketSourceWindow : CleanWindow
    {
        public AddRollTicketSourceWindow(AddRollTicketSourceViewModel vm)
        {
            // Lets this WPF window receive keyboard input when opened modelessly from Windows
            // Forms.
            ElementHost.EnableModelessKeyboardInterop(this);
            DataContext = vm;
            InitializeComponent();
            Topmost = true;
        }
    }
}
