/*
 * Code-behind for the colored distance parameter view. The context constructor sets DataContext
 * only for a non-null object, otherwise leaving the inherited one; Title is always empty.
 */
using TubeWpfControls;

namespace JalbeNix.DigitalInput.UI.Views
{
    /// <summary>
    /// Interaction logic for ColoredDistanceConfigView.xaml
    /// </summary>
    public partial class ColoredDistanceConfigView : NotifyingUserControl, TubeContracts.MVVM.IViewBase
    {
        public ColoredDistanceConfigView()
        {
            InitializeComponent();
        }

        public ColoredDistanceConfigView(object context) : this()
        {
            if (context != null)
		    {
                this.DataContext = context;
            }
        }

        public string Title
        {
            get { return string.Empty; }
        }

    }
}
