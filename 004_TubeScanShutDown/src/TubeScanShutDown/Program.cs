/*
 * Decides whether to ask a running TubeScan to close or to power the machine off. It looks up
 * processes by name, trying the debugger-host name when none match. If either is found, it
 * broadcasts a registered window message and exits; otherwise it starts an immediate forced
 * shutdown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TubeScanShutDown
{
    internal class Program
    {
        // ReSharper disable once InconsistentNaming
        private static readonly int WM_MY_TUBESCANCLOSE = RegisterWindowMessage("WM_MY_TUBESCANCLOSE");

        // ReSharper disable once InconsistentNaming
        private const int HWND_BROADCAST = 0xffff;
        // ReSharper disable once InconsistentNaming
        private const int WM_MY_TUBESCANCLOSE_WPARAM = 0xaa40;
        // ReSharper disable once InconsistentNaming
        private const int WM_MY_TUBESCANCLOSE_LPARAM = 0xccee;

        [DllImport("user32", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        private static extern int RegisterWindowMessage(string message);

        private static void Main(string[] args)
        {
            var processes = Process.GetProcessesByName("TubeScan");
            if (processes.Length == 0)
            {
                //Maybe Debugger
                processes = Process.GetProcessesByName("TubeScan.vshost");
            }

            if (processes.Length != 0)
            {
                // TubeScan is open -> send close message
                PostMessage(new IntPtr(HWND_BROADCAST), WM_MY_TUBESCANCLOSE, new IntPtr(WM_MY_TUBESCANCLOSE_WPARAM), new IntPtr(WM_MY_TUBESCANCLOSE_LPARAM));
                return;
            }

            // TubeScan is close -> shutdown
            Process.Start("shutdown", "-s -f -t 00");
        }
    }
}
