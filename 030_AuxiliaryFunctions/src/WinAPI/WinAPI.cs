using System.Runtime.InteropServices;

namespace AuxiliaryFunctions.WinAPI
{
    /// <summary>
    /// Windows messages between TubeScan and its shutdown tool (004 TubeScanShutDown).
    /// </summary>
    public static class WinAPI
    {
        /// <summary>The wParam of WM_MY_TUBESCANCLOSE: what is done with the session.</summary>
        public enum ActionTakenForOurSession : uint
        {
            Shutdown = 0xaa40
        }

        /// <summary>The lParam of WM_MY_TUBESCANCLOSE: why.</summary>
        public enum PowerLineStatusType : uint
        {
            PowerLineDown = 0xccee
        }

        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        public static extern int RegisterWindowMessage(string message);
    }
}
