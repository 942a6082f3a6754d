using System;
using System.Runtime.InteropServices;

namespace TubeInterop
{
    /// <summary>The gdi32 calls that read the size and resolution of a display.</summary>
    public static class Gdi32
    {
        /// <summary>The GetDeviceCaps indexes the callers read.</summary>
        public enum DeviceCap
        {
            /// <summary>Width of the display in millimetres.</summary>
            HORZSIZE = 4,
            /// <summary>Height of the display in millimetres.</summary>
            VERTSIZE = 6,
            /// <summary>Width of the display in pixels.</summary>
            HORZRES = 8,
            /// <summary>Height of the display in pixels.</summary>
            VERTRES = 10,
        }

        [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll")]
        public static extern int GetDeviceCaps(IntPtr hdc, DeviceCap nIndex);

        [DllImport("gdi32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteDC(IntPtr hdc);
    }
}
