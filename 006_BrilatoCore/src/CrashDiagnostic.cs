using Microsoft.Win32;
using NLog;

namespace Brilato.Core
{
    /// <summary>
    /// Marks in the log the events that help to work out what led up to a crash.
    /// </summary>
    public static class CrashDiagnostic
    {
        private static readonly Logger log = LogManager.GetLogger(nameof(CrashDiagnostic));

        public static void Add(string name, string details = null)
        {
            log.Info(details == null ? name : $"{name}: {details}");
        }

        /// <summary>
        /// The remote-support ID of this machine; empty when no remote support is installed.
        /// </summary>
        public static string TeamViewerID =>
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TeamViewer")?.GetValue("ClientID")?.ToString() ?? "";
    }
}
