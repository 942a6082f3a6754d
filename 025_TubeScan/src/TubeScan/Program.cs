using System;
using AuxiliaryFunctions.CommandLineParser;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.NullServices;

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
            // The parts read their switches (e.g. /NoSplash) from Arguments.Instance.
            Arguments.Instance.EvaluateArguments(args);
            CreateServices();
            ServiceExtensions.InitializeAll();
            return 0;
        }

        /// <summary>
        /// Creates the services; each registers itself. The null services come first, so a real
        /// service created after them takes their place.
        /// </summary>
        private static void CreateServices()
        {
            new NullInspectionService();
            new NullWasteRemovalDetection();
            new NullEnhancedZoneInspectionService();
            new NullISnapshotLaneService();
            new NullRollTicketSourceInfoService();
        }
    }
}
