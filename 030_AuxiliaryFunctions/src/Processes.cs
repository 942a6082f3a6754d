using System.Diagnostics;
using System.Linq;

namespace AuxiliaryFunctions
{
    public static class Processes
    {
        /// <summary>
        /// Starts a program and waits for it to end; returns its exit code. With asAdministrator
        /// it is started through the shell with the "runas" verb (elevation prompt on Windows).
        /// </summary>
        public static int RunAndWait(string fileName, string[] args, bool asAdministrator = false)
        {
            return RunAndWait(fileName, string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)), asAdministrator);
        }

        public static int RunAndWait(string fileName, string arguments, bool asAdministrator = false)
        {
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = asAdministrator };
            if (asAdministrator)
            {
                info.Verb = "runas";
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
