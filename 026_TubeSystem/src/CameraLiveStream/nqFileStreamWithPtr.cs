using System;
using Microsoft.Win32.SafeHandles;
using TubeInterop;

namespace TubeSystem.CameraLiveStream
{
    /// <summary>
    /// A file created (or emptied) for raw writing through its native handle (fileHandle), as
    /// Kernel32.WriteFile takes it.
    /// </summary>
    public class nqFileStreamWithPtr : IDisposable
    {
        private readonly SafeFileHandle m_Handle;

        public nqFileStreamWithPtr(string fileName)
        {
            m_Handle = Kernel32.CreateFile(fileName, Kernel32.EFileAccess.GenericWrite, 0, IntPtr.Zero,
                Kernel32.ECreationDisposition.CreateAlways, Kernel32.EFileAttributes.Normal, IntPtr.Zero);
            fileHandle = m_Handle.DangerousGetHandle();
        }

        public IntPtr fileHandle { get; }

        public void Dispose()
        {
            m_Handle.Dispose();
        }
    }
}
