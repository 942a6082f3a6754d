using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace TubeInterop
{
    /// <summary>File access in the shape of the Win32 calls the callers were written against,
    /// done through the runtime's file streams so that it also runs on other systems.</summary>
    public static class Kernel32
    {
        [Flags]
        public enum EFileAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        public enum ECreationDisposition : uint
        {
            CreateNew = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5,
        }

        [Flags]
        public enum EFileAttributes : uint
        {
            Normal = 0x80,
        }

        /// <summary>Opens or creates the file; the handle owns it (close by disposing the handle).</summary>
        public static SafeFileHandle CreateFile(string fileName, EFileAccess access, uint shareMode, IntPtr securityAttributes,
            ECreationDisposition creationDisposition, EFileAttributes flags, IntPtr templateFile)
        {
            FileMode mode = creationDisposition == ECreationDisposition.CreateNew ? FileMode.CreateNew
                : creationDisposition == ECreationDisposition.CreateAlways ? FileMode.Create
                : creationDisposition == ECreationDisposition.OpenAlways ? FileMode.OpenOrCreate
                : creationDisposition == ECreationDisposition.TruncateExisting ? FileMode.Truncate
                : FileMode.Open;
            FileAccess fileAccess = (access & EFileAccess.GenericRead) != 0
                ? ((access & EFileAccess.GenericWrite) != 0 ? FileAccess.ReadWrite : FileAccess.Read)
                : FileAccess.Write;
            var stream = new FileStream(fileName, mode, fileAccess, (FileShare)shareMode);
            // the handle outlives the stream object: it is closed when the caller disposes it (an
            // owning handle of its own: Mono's stream hands out one that does not close the file)
            GC.SuppressFinalize(stream);
            GC.SuppressFinalize(stream.SafeFileHandle);
            return new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true);
        }

        /// <summary>Writes <paramref name="count"/> bytes from <paramref name="buffer"/> at the file's
        /// current position (a handle of <see cref="CreateFile"/>; the handle stays open). Errors
        /// throw as IOException instead of returning false.</summary>
        public static unsafe bool WriteFile(IntPtr file, IntPtr buffer, uint count, out uint written, IntPtr overlapped)
        {
            using (var stream = new FileStream(new SafeFileHandle(file, false), FileAccess.Write, 1))
            using (var source = new UnmanagedMemoryStream((byte*)buffer, count))
            {
                source.CopyTo(stream);
            }
            written = count;
            return true;
        }

        /// <summary>The message of the last Win32 error of the calling thread.</summary>
        public static string GetWinIoErrorMessage() => new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()).Message;
    }
}
