using System.Windows.Controls;
using TubeContracts.MVVM;

namespace TubeScan
{
    /// <summary>
    /// The view of the lane settings dialog (LaneConfigurationViewModel): lane count, width and web
    /// offset, the auto matrix threshold and detections, a new reference.
    /// </summary>
    public partial class LaneConfigurationView : UserControl, IViewBase
    {
        public LaneConfigurationView()
        {
            InitializeComponent();
        }
    }
}
