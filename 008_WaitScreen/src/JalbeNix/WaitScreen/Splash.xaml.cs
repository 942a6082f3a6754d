/*
 * Splash window that shows a start message, a progress line and an attention area that starts
 * collapsed. The window uses itself as its data context.
 */
using JalbeNix.WaitScreen.Properties;
using System.Windows;
using System.Windows.Controls;
using TubeWpfControls;

namespace JalbeNix.WaitScreen
{
    public partial class Splash : CleanWindow
    {
        public Splash(string message)
        {
            DataContext = this;

            this.InitializeComponent();

            Topmost = !System.Diagnostics.Debugger.IsAttached;
            if (!string.IsNullOrWhiteSpace(message))
            {
                tbMessage.Text = message;
            }

            Attention.Visibility = Visibility.Collapsed;
        }

        internal void SetProgressMessage(string message)
        {
            // Non-blank text gets an ellipsis, so "Loading" shows as "Loading..."; blank text is
            // shown as given, without dots.
            if (!string.IsNullOrWhiteSpace(message))
                message += "...";
            tbProgressMessage.Text = message;
        }

        internal void ShowAttentionMessage(string message)
        {
            // Blank text is ignored, and once the attention area is shown this class never hides
            // it again.
            if (!string.IsNullOrWhiteSpace(message))
            {
                tbAttentionMessage.Text = message;
                Attention.Visibility = Visibility.Visible;
            }
        }
    }
}
