using System;
using System.Runtime.InteropServices;

namespace AuxiliaryFunctions.IO
{
    public static partial class Directories
    {
        /// <summary>
        /// The free and the total bytes of the drive or share that holds the folder. resolvedPath is
        /// the folder a link points to (the orders folder of a press links to the QLink NAS), else
        /// the folder itself. False if the space can't be read; the counts are 0 then.
        /// </summary>
        public static bool GetDirectoryFree(string path, out string resolvedPath, out long free, out long total)
        {
            resolvedPath = path;
            free = 0;
            total = 0;
            try
            {
                resolvedPath = SymbolicLink.GetTarget(path) ?? path;
                if (!GetDiskFreeSpaceEx(resolvedPath, out ulong freeForUser, out ulong totalBytes, out ulong _))
                    return false;
                free = (long)freeForUser;
                total = (long)totalBytes;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
    }
}
