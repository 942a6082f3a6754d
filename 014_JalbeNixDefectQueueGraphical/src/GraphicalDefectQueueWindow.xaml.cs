/*
 * Code-behind for the defect queue window. It prepares the embedded queue control and forwards the
 * control's selection and release events as its own. Each button click becomes one select, teach
 * or skip call on the control.
 */
using System;
using System.Windows;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace JalbeNix.DefectQueue.Graphical
{
    /// <summary>
    /// Window that shows the graphical defect queue with the buttons to step through its defects.
    /// </summary>
    public partial class GraphicalDefectQueueWindow : Window
    {
        public GraphicalDefectQueueWindow()
        {
            InitializeComponent();
            // InitializeComponent must run first, because it creates the Queue control that these
            // lines use.
            Queue.InitializeControl();
            Queue.DefectSelectedErrorEntry += (defect, action) => DefectSelected(defect, action);
            Queue.Released += () => Released();
        }

        /// <summary>
        /// Starts with an empty handler, so forwarding the control's event needs no null check.
        /// </summary>
        public event Action<IDefect, DefectSelectionAction> DefectSelected = (d, a) => { };

        public event Action Released = () => { };

        /// <summary>
        /// Exposes the inner control so the owner can set its defect list and drive its timer and
        /// display.
        /// </summary>
        public GraphicalDefectQueueControl Control => Queue;

        private void OnOlderClick(object sender, RoutedEventArgs e)
        {
            Queue.SelectOlderDefect();
        }

        private void OnNewerClick(object sender, RoutedEventArgs e)
        {
            Queue.SelectNewerDefect();
        }

        private void OnTeachClick(object sender, RoutedEventArgs e)
        {
            Queue.TeachDefect();
        }

        private void OnSkipClick(object sender, RoutedEventArgs e)
        {
            Queue.SkipAcceptDefect();
        }
    }
}
