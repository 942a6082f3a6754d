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
        /// True only when this assembly was loaded from a file ending in ".exe"; the comparison is
        /// case-sensitive, so ".EXE" yields false.
        /// </summary>
        public static bool RunningAsExe => Assembly.GetAssembly(typeof(App)).CodeBase.EndsWith(".exe");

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
