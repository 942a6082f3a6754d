/*
 * Resolves a directory link to its target folder by opening the path and asking Windows for the
 * final path of that handle. The \\?\ prefix is stripped, and a path that resolves to itself gives
 * null. Open or resolve failures throw IOException, which Directories.GetDirectoryFree catches.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace AuxiliaryFunctions.IO
{
    public static class SymbolicLink
    {
        /// <summary>
        /// The folder a directory link points to, or null if the path is no link.
        /// </summary>
        public static string GetTarget(string path)
        {
            const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, OPEN_EXISTING = 3, FILE_SHARE_ALL = 7;
            // Access 0 only queries the object, and backup semantics lets CreateFile open a
            // directory.
            using (var handle = CreateFile(path, 0, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                    throw new IOException($"Cannot open {path}", Marshal.GetHRForLastWin32Error());
                var target = new StringBuilder(1024);
                var length = GetFinalPathNameByHandle(handle, target, target.Capacity, 0);
                if (length == 0)
                    throw new IOException($"Cannot resolve {path}", Marshal.GetHRForLastWin32Error());
                var result = target.ToString();
                // \\?\UNC\server\share becomes \\server\share, and \\?\C:\x becomes C:\x.
                if (result.StartsWith(@"\\?\UNC\"))
                    result = @"\\" + result.Substring(8);
                else if (result.StartsWith(@"\\?\"))
                    result = result.Substring(4);
                // The comparison ignores case and trailing backslashes, so C:\Orders\ against
                // C:\Orders gives null.
                return string.Equals(result.TrimEnd('\\'), Path.GetFullPath(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ? null : result;
            }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, int length, int flags);
    }
}
