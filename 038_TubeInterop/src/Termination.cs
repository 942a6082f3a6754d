using System;

namespace TubeInterop
{
    public static class Termination
    {
        /// <summary>Disposes the object, if there is one, and clears the reference.</summary>
        public static void SafeDispose<T>(ref T disposable) where T : class, IDisposable
        {
            disposable?.Dispose();
            disposable = null;
        }
    }
}
