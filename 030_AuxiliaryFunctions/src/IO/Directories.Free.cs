using System;
using System.Runtime.InteropServices;

namespace AuxiliaryFunctions.IO
{
    public static partial class Directories
    {
        /// <summary>
        /// The free and total bytes of the drive or share that holds the folder, and the folder it
        /// resolves to (the link target when it is a link, e.g. the orders share of the QLink NAS).
        /// False when the query fails.
        /// </summary>
        public static bool GetDirectoryFree(string path, out string resolvedPath, out long free, out long total)
        {
            resolvedPath = path;
            free = 0;
            total = 0;
            try
            {
                resolvedPath = SymbolicLink.GetTarget(path) ?? path;
                if (!GetDiskFreeSpaceEx(resolvedPath, out ulong available, out ulong totalBytes, out _))
                    return false;
                free = (long)available;
                total = (long)totalBytes;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
    }
}
