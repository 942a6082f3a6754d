using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace CameraStatus
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// True only when the demo program CameraStatus.exe runs (the window is also part of
        /// TubeScan.exe, where this is false).
        /// </summary>
        public static bool RunningAsExe => Assembly.GetEntryAssembly()?.GetName().Name == nameof(CameraStatus);

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (RunningAsExe)
            {
                // Sets culture on the startup thread only; other threads keep the system culture.
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("da");
            }
        }
    }
}
