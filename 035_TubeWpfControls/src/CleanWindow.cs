using System.Windows;
using System.Windows.Input;

namespace TubeWpfControls
{
    /// <summary>
    /// Window without frame and title bar that sizes to its content, opens in the middle of the
    /// screen and is moved by dragging it anywhere with the left mouse button.
    /// </summary>
    public class CleanWindow : Window
    {
        public CleanWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
