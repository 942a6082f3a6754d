using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TubeWpfControls.Extensions
{
    public static class WindowExtensions
    {
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Puts the window below all others (Z order) without moving, sizing or activating it, so it
        /// does not cover a modal dialog.
        /// </summary>
        public static void SetBottomPos(this Window window)
        {
            SetWindowPos(new WindowInteropHelper(window).Handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }
    }
}
