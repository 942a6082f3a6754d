using System.Windows.Controls;
using TubeContracts.MVVM;
using TubeWpfControls;

namespace JalbeNix.QLink.UI
{
    /// <summary>
    ///  View (UI) that provides the ability to select which lane to load a roll on.
    /// </summary>
    public partial class QLinkLaneSelectionView : NotifyingUserControl, IViewBase
    {
        public QLinkLaneSelectionView()
        {
            InitializeComponent();
        }

        public string Title
        {
            get
            {
                // Without an IViewModelBase data context, the view's class name is used as the
                // title.
                return (DataContext is IViewModelBase viewModel) ? viewModel.Title : "QLinkLaneSelectionView";
            }
        }
    }
}
