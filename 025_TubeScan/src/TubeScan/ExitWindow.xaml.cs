using System;
using System.ComponentModel;
using System.Windows;
using Brilato.Core;

namespace TubeScan
{
    /// <summary>
    /// The exit screen behind the exit button: the operator closes the program and shuts the PC
    /// down, or closes it and goes to Windows (as ApplicationService.Exit does), or goes back.
    /// CloseProgram asks the main window to close (exitWindow_CloseProgram); the closing reads
    /// tsProductionData.ExitFromButton and GotoOSOnExit to decide on the shutdown. The window is
    /// kept and hidden, not closed.
    /// </summary>
    public partial class ExitWindow : Window
    {
        public event Action CloseProgram;

        public ExitWindow()
        {
            InitializeComponent();
        }

        private void OnShutDownClick(object sender, RoutedEventArgs e)
        {
            Exit(false);
        }

        private void OnExitToWindowsClick(object sender, RoutedEventArgs e)
        {
            Exit(true);
        }

        private void Exit(bool gotoOS)
        {
            tsProductionData.Instance.ExitFromButton = true;
            tsProductionData.Instance.GotoOSOnExit = gotoOS;
            Hide();
            CloseProgram?.Invoke();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
