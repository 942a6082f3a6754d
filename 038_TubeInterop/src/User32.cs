/*
 * Declares the user32 EnumDisplayDevices call and the structure it fills, which describes a
 * display adapter or, when a device name is passed, the monitor attached to it.
 */
using System.Runtime.InteropServices;

namespace TubeInterop
{
    /// <summary>The user32 calls that name the monitor attached to a display.</summary>
    public static class User32
    {
        /// <summary>
        /// CharSet.Auto marshals the strings as Unicode on current Windows, so the inline sizes
        /// count characters, not bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DISPLAY_DEVICE
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf of this structure before the call, or the call fails.
            /// </summary>
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
    }
}
