using System;
using System.Linq;
using AuxiliaryFunctions.CommandLineParser;
using Brilato.Core.Services.SerialNumbers;
using JalbeNix.CameraStatus;
using JalbeNix.CameraStatus.Configuration;
using JalbeNix.Vision.Services;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.NullServices;

namespace TubeScan
{
    /// <summary>
    /// The start of TubeScan.exe.
    /// </summary>
    internal static class Program
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        [STAThread]
        private static int Main(string[] args)
        {
            // The parts read their switches (e.g. /NoSplash) from Arguments.Instance.
            Arguments.Instance.EvaluateArguments(args);
            CreateServices();
            ServiceExtensions.InitializeAll();
            if (ServiceExtensions.Services[ServiceType.SignalConfigurator] is JalbeNix.Signaling.Settings.SignalConfigurator { Initialized: true } signalConfigurator)
            {
                signalConfigurator.ReconfigureOutputs();
            }
            var extensions = new Brilato.Core.ExtensionManager.ExtensionManager(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Extensions"));
            extensions.OnError += (e, message) => log.Error(e, message);
            extensions.Initialize();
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
            new JalbeNix.CameraLogic.NullCameraInfoService();
            // Loads and saves the registered settings when the storage service raises its events.
            new Brilato.Core.Services.SettingsService();
            new CameraStatusSettings().Register();
            new Brilato.Core.ExtensionManager.ExtensionSettings().Register();
            ReportCameras(new CameraService());
            new SerialNumberService();
            // Signal outputs: the I/O board, the signal queue and its settings, the output, its configurator.
            new JalbeNix.Controller.IOControlService();
            new JalbeNix.Signaling.Queue.SignalQueue();
            new JalbeNix.Signaling.Settings.SignalQueueSettings();
            new JalbeNix.Signaling.IO.SignalOutputContext();
            new JalbeNix.Signaling.Settings.SignalConfigurator();
            try
            {
                CreateWindowServices();
            }
            catch (Exception e) when (e is TypeLoadException || e is System.IO.FileNotFoundException)
            {
                log.Info("No WPF here, so no camera status window: {0}", e.Message);
            }
        }

        /// <summary>
        /// The services that hold WPF windows; they load only where WPF runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CreateWindowServices()
        {
            new CameraStatusService();
        }

        /// <summary>
        /// Logs the camera drivers found and the cameras attached to them.
        /// </summary>
        private static void ReportCameras(CameraService cameraService)
        {
            log.Info("Camera drivers: {0}", string.Join(", ", cameraService.AvailableDrivers.Select(d => $"{d.FileName} {d.FileVersion}")));
            var cameras = cameraService.GetAttachedDevices().Select(d => $"{d.Model} {d.SerialNumber}").ToList();
            log.Info(cameras.Count == 0 ? "No camera attached" : "Cameras attached: " + string.Join(", ", cameras));
        }
    }
}
