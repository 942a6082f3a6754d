using System;

namespace TubeScan
{
    /// <summary>
    /// The start of TubeScan.exe.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            return 0;
        }
    }
}
