/*
 * Mirrors a native camera-information record for marshalling. Pack = 1 removes padding between
 * fields, and the ByValTStr and ByValArray fields are stored inline at their SizeConst lengths, so
 * field order and sizes must match the native layout exactly.
 */
using System.Runtime.InteropServices;

namespace Brilato.Core.Services.SerialNumbers
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CameraInfo
    {
        public uint dwCameraID;
        public uint dwDeviceID;
        public uint dwSensorID;
        public uint dwInUse;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string SerNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;
        public uint dwStatus;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] dwReserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FullModelName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public uint[] dwReserved2;
    }
}
