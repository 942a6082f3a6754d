/*
 * Code-behind for a view that builds its XAML layout and reports a title from its view model, or a
 * fixed connection caption when none is attached.
 */
using System.Windows;
using System.Windows.Controls;
using TubeContracts.MVVM;
using TubeResources;
using TubeWpfControls;
using TubeContracts;
using TubeSystem;

namespace JalbeNix.QLink.UI.Settings
{
    /// <summary>
    /// Interaction logic for AddRollTicketSourceView.xaml
    /// </summary>
    public partial class AddRollTicketSourceView : NotifyingUserControl, IViewBase
    {
        public AddRollTicketSourceView()
        {
            InitializeComponent();
        }

        public string Title
        {
            get
            {
                var vm = DataContext as IViewModelBase;
                // Until DataContext holds an IViewModelBase, the `as` cast yields null and the
                // fixed caption is returned.
                return vm == null ? "Connect to QLinkNAS / Fileserver" : vm.Title;
            }
        }
    }
}
