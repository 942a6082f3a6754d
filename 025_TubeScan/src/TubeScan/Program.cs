using System;
using System.Configuration;
using System.Linq;
using System.Net;
using AuxiliaryFunctions.CommandLineParser;
using Brilato.Core.Services.SerialNumbers;
using JalbeNix.CameraStatus;
using JalbeNix.CameraStatus.Configuration;
using JalbeNix.Vision.Services;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.NullServices;
using JalbeNix.TelnetCommandServer;
using JalbeNix.TelnetCommandServer.Commands;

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
            if (Arguments.Instance["FixPerformanceCounters"].IsSet)
            {
                // Started by the main window when it cannot make the CPU counter: nothing else starts.
                return ResetPerformanceCounters();
            }
            CreateServices();
            // Before the settings load: it maps the pin configs for reading and registers its settings.
            JalbeNix.DigitalInput.DigitalInput.Initialize();
            LoadSavedSettings();
            ServiceExtensions.InitializeAll();
            // The zone pixel map, loaded and saved with the job; sized from the stripe camera settings,
            // so it comes once they are initialized (it initializes as it registers).
            new Brilato.Core.ZoneMapService();
            // The production data, the migration of old settings files, the system and the default job
            // settings, a new roll ticket.
            Services.JobService.LoadCurrentJob(true);
            if (ServiceExtensions.Services[ServiceType.SettingsLogger] is SettingsLogger { Initialized: true } settingsLogger)
            {
                settingsLogger.Start();
            }
            if (Arguments.Instance["InstallPerformanceCounters"].IsSet)
            {
                // Started (elevated) by PerformanceMonitoringService: re-create the counter
                // category from the loaded settings, then end.
                var counters = new PerformanceMonitoring.MeasureCreation();
                counters.Uninstall();
                counters.Install();
                StopEventQueue();
                return 0;
            }
            if (ServiceExtensions.Services[ServiceType.SignalConfigurator] is JalbeNix.Signaling.Settings.SignalConfigurator { Initialized: true } signalConfigurator)
            {
                signalConfigurator.ReconfigureOutputs();
            }
            var extensions = new Brilato.Core.ExtensionManager.ExtensionManager(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Extensions"));
            extensions.OnError += (e, message) => log.Error(e, message);
            extensions.Initialize();
            var commandServer = StartCommandServer(ConfigurationManager.AppSettings["TelnetAddress"]);
            var cameraThread = StartCameraThread();
            bool shutDownSystem = false;
            try
            {
                shutDownSystem = RunMainWindow(cameraThread);
            }
            catch (Exception e) when (e is TypeLoadException || e is System.IO.FileNotFoundException)
            {
                log.Info("No WPF here, so no main window; running until the input ends: {0}", e.Message);
                RunUntilInputEnds();
                // As the main window does when it closes.
                cameraThread.StopCameraThread(out _, out _, false);
            }
            Finish(extensions, commandServer);
            if (shutDownSystem)
            {
                // As TubeScanShutDown does when no TubeScan runs.
                log.Info("The main window asked for the machine to shut down.");
                System.Diagnostics.Process.Start("shutdown", "-s -f -t 00");
            }
            return 0;
        }

        /// <summary>
        /// Resets the performance counters (rebuilt from the system's backup, lodctr /R) and gives
        /// its result; 1 where the tool is missing (not Windows).
        /// </summary>
        private static int ResetPerformanceCounters()
        {
            try
            {
                return AuxiliaryFunctions.Processes.RunAndWait("lodctr", "/R");
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                log.Error(e, "Resetting the performance counters failed.");
                return 1;
            }
        }

        /// <summary>
        /// The storage and settings services, the licence that settings ask as they initialize (with
        /// the camera serials it is bound to) and the settings come up first and the saved settings
        /// load, so the services read the saved values as they initialize (e.g. the order queues' rule
        /// for a crashed roll's ticket, the statistics' stripe height); from here on, a setting
        /// registered is loaded as it registers.
        /// </summary>
        private static void LoadSavedSettings()
        {
            foreach (var type in new[] { ServiceType.Storage, ServiceType.Settings, ServiceType.SerialNumbers, ServiceType.License })
            {
                ((IInitializableService)ServiceExtensions.Services[type]).Initialize();
            }
            ServiceExtensions.Services.InitializeSettings();
            ((IStorageService)ServiceExtensions.Services[ServiceType.Storage]).Load();
        }

        /// <summary>
        /// Where the main window cannot run: this thread runs its dispatcher (the telnet settings
        /// command and QLink Connect hand their calls to it) until the standard input ends. It runs a
        /// frame of its own and is not shut down: Mono's Dispatcher.Run runs one frame shared by all
        /// threads, and a dispatcher once shut down takes no call again.
        /// </summary>
        private static void RunUntilInputEnds()
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var frame = new System.Windows.Threading.DispatcherFrame();
            new System.Threading.Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                // Queued: the frame ends only once the dispatcher looks at it again.
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => frame.Continue = false));
            }) { IsBackground = true, Name = "Standard input" }.Start();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            log.Info("The input ended.");
        }

        /// <summary>
        /// Ends what the start began, the telnet server and the plug-ins first, so no change comes in
        /// any more; then does what the main window's closing does that needs no window: the modified
        /// settings saved, the event queue and the ticket archiver stopped.
        /// </summary>
        private static void Finish(Brilato.Core.ExtensionManager.ExtensionManager extensions, CommandServer commandServer)
        {
            commandServer?.Stop();
            extensions.Uninitialize();
            if (ServiceExtensions.Settings.IsModified)
            {
                ((IStorageService)ServiceExtensions.Services[ServiceType.Storage]).Save();
            }
            StopEventQueue();
            (ServiceExtensions.Services[ServiceType.TicketArchiver] as ITicketArchiver)?.Stop();
        }

        /// <summary>
        /// The camera thread: stripes into the striped ring buffer and the inspection tasks, through the
        /// camera info service; the production data and the LEDs find it through Vision. With no camera
        /// attached it does not start.
        /// </summary>
        private static uEyeScanThreadClass StartCameraThread()
        {
            var cameraThread = new uEyeScanThreadClass(ServiceExtensions.Settings[SettingsType.EagleViewStepperMotor] as TubeContracts.Configuration.EagleView.IStepperMotorConfiguration);
            Brilato.Core.Vision.SetThreadClassObject(cameraThread);
            cameraThread.StartCameraThread();
            return cameraThread;
        }

        /// <summary>
        /// The operator window over the splash's progress, with the camera thread, which it stops when
        /// it closes; it runs until it is closed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool RunMainWindow(uEyeScanThreadClass cameraThread)
        {
            var splash = ((JalbeNix.WaitScreen.WaitScreenService)ServiceExtensions.Services[ServiceType.WaitScreens]).Splash;
            var mainWindow = new TubeScanMain(splash) { CameraThread = cameraThread };
            System.Windows.Forms.Application.Run(mainWindow);
            // Not when the shutdown tool closed it because the power line is down.
            return mainWindow.ShouldShutdownSystem && !mainWindow.PowerLineDown;
        }

        /// <summary>
        /// Lets the event queue's (foreground) thread end, as the main window does when it closes.
        /// </summary>
        private static void StopEventQueue() => (ServiceExtensions.Services[ServiceType.AsyncEventQueue] as IAsyncEventQueueService)?.Stop();

        /// <summary>
        /// Creates the services; each registers itself. The null services come first, so a real
        /// service created after them takes their place.
        /// </summary>
        private static void CreateServices()
        {
            // Storage and settings come first. The settings registered while the program starts are
            // loaded together once all are initialized (a setting being loaded reads others, e.g.
            // the scan mode reads the stripe cameras, which read the hardware settings).
            // The settings folder must exist: a storage whose folder is missing falls back to the
            // program's folder.
            System.IO.Directory.CreateDirectory(AuxiliaryFunctions.IO.Directories.PathConfig);
            new Brilato.Core.Services.SettingsService();
            new Brilato.Core.Services.StorageService();
            // The splash comes first, so it shows while the rest starts (/NoSplash: none).
            new JalbeNix.WaitScreen.WaitScreenService("TubeScan");
            new PerformanceMonitoring.PerformanceMonitoringSettings().Register();
            // The counter installation run must not start another one; without WPF (Mono) the counters' graph
            // colours cannot load.
            if (Arguments.Instance["InstallPerformanceCounters"].IsSet || Type.GetType("System.Windows.Media.Color, PresentationCore") == null)
                new PerformanceMonitoring.NullPerformanceMonitoringService();
            else
                new PerformanceMonitoring.PerformanceMonitoringService();
            new NullInspectionService();
            // The inspection service of the repeat pipeline (repeat events, averaged repeat length, result-mask and blob buffers).
            new Brilato.Core.InspectionService();
            new NullWasteRemovalDetection();
            new NullEnhancedZoneInspectionService();
            new NullISnapshotLaneService();
            new NullRollTicketSourceInfoService();
            // Lines, stops and pauses of the camera thread's stripes (signal outputs, machine-stop rules, defect queue).
            new JalbeNix.CameraLogic.CameraInfoService();
            Brilato.Core.CoreSettings.RegisterAll();
            // The traversing (EagleView) camera's image settings (JalbeNix namespace: RegisterAll does not take it).
            new JalbeNix.EagleView.Settings.CameraImage.EagleViewCameraImageSettings().Register();
            new CameraStatusSettings().Register();
            // Settings all inspection features share (CSV results of the default job, calibrated images in the zone editor).
            new JalbeNix.InspectionFeatureLogic.Configuration.GlobalInspectionFeatureSettings().Register();
            // The live view's zoom and centre, which the strobe window's cropping reads and sets.
            new JalbeNix.Core.ZoomConfig().Register();
            ReportCameras(new CameraService());
            new SerialNumberService();
            // Binds the licence to the camera serials and the system ID; without a valid licence the
            // program runs unlicensed. It initializes before the services that ask it (orders, production state).
            new Brilato.Licensing.LicenseService();
            // The PDF roll report's settings (operators, machine number, when a report is made after a roll reset).
            new JalbeNix.PdfReport.Settings.PdfReportSettings().Register();
            // Writes the PDF roll report the main window asks for after a roll reset.
            new JalbeNix.PdfReport.PdfReportService();
            new Brilato.Core.Services.UserIOConversion();
            // The current reference image: the lanes, QLink, zones and waste detection read it.
            new Brilato.Core.Services.ReferenceImageService();
            // The reference's comparison against the job's PDFs (stand-in: nothing compared) and its zone masks.
            new JalbeNix.ReferenceValidation.ReferenceValidationService();
            new Brilato.Core.Services.Lanes.MeasuredLanesService();
            new Brilato.Core.WasteRemovalDetection();
            // Line counts, line lag and machine speed of the acquisition.
            new Brilato.Core.StatisticsService();
            // The remote-control API the hot-folder plug-in drives; it runs its lane, repeat and counter
            // changes on this (the main) thread's dispatcher.
            new Brilato.Core.Services.QLinkConnect.QLinkConnectService();
            // The variable-data databases of the barcode and number zones, and the placeholders of file names.
            new Brilato.Core.VDPValidation.VDPDatabaseService();
            new Brilato.Core.ReplacementService();
            // The roll map follows the roll the storage service loads; orders come from the orders folder.
            new TubeRecorder.DefectFileService();
            new TubeRecorder.BookmarksService();
            new TubeSystem.Workflow.OrderManagementService();
            new JalbeNix.QLink.NextRollTicketService();
            // The press's orders and roll tickets (production queues, recovery at start).
            new JalbeNix.QLink.OrderService();
            new JalbeNix.QLink.RollTicketService();
            new JalbeNix.RollMap.Settings.AutoWasteSettings().Register();
            new JalbeNix.QLink.Settings.RollManagementSettings().Register();
            // The repeat counters of the roll; the production state (make-ready / in production), as far as the licence allows it.
            new Brilato.Core.Services.RollCounterService();
            new JalbeNix.QLink.Services.ProductionState.ProductionStateService();
            // Signs rolls for their licensed use and exports roll folders.
            new JalbeNix.QLink.Services.QLinkRollService();
            // The finished and deleted rolls of the orders folder, archived from the archiver window into the
            // local archive beside the program folder (Move: "Archive"); no settings give kept times, so none by age.
            new TubeSystem.Workflow.Archiving.TicketArchiver(AuxiliaryFunctions.IO.Directories.PathOrders,
                System.IO.Directory.GetParent(AuxiliaryFunctions.IO.Directories.PathAssembly).FullName,
                TubeSystem.Workflow.Archiving.ArchivingMode.Move, null, null);
            // Signal outputs: the I/O board, the signal queue and its settings, the output, its configurator.
            new JalbeNix.Controller.IOControlService();
            new JalbeNix.Signaling.SystemSettings.PlacementSettings().Register();
            new JalbeNix.Signaling.Queue.SignalQueue();
            new JalbeNix.Signaling.Settings.SignalQueueSettings();
            new JalbeNix.Signaling.IO.SignalOutputContext();
            new JalbeNix.Signaling.Settings.SignalConfigurator();
            // The rewinder's stop signals, built from the roll map when the rewinder has synchronized.
            new JalbeNix.QLink.Services.QLinkSignalService();
            // The rewinder's sync with the roll it works off (QLink rewinder licence).
            new JalbeNix.QLink.Services.QLinkRewinderService();
            // Camera pixels <-> millimetres (uncalibrated: linear) and the screen width of the lane view,
            // which the lanes convert through; the status line the lane moves write to (the 006 popup
            // message service, until the window's status message service takes its place).
            new Brilato.Core.Distortion.DistortionService();
            // Calibration requests to the main window (a new reference image) and the check of the calibration image.
            new TubeScan.Services.DistortionUIService();
            // The defect view: online, last defective and offline strobe, its zoom and the pharma freeze.
            new TubeScan.Services.GlowManagerService();
            new UserControlScaleService();
            new Brilato.Core.Services.PopupMessageService();
            // Lanes: their settings, the lane service and the snapshot the inspection reads; the Delta-E zones.
            var laneDividerSettings = new JalbeNix.Lanes.LaneDividerSettings();
            laneDividerSettings.Register();
            // Before the lane service initializes: it builds its lanes from these settings.
            laneDividerSettings.Initialize();
            new JalbeNix.Lanes.LaneService();
            new JalbeNix.Lanes.SnapshotLaneService();
            new JalbeNix.DeltaE.Configuration.DeltaEZoneSettings().Register();
            // The text and texture inspection zones' settings, which their controls read.
            new JalbeNix.InspectionFeatureLogic.Configuration.TextInspectionSettings().Register();
            new JalbeNix.InspectionFeatureLogic.Configuration.TextureInspectionSettings().Register();
            new JalbeNix.DeltaE.Configuration.DeltaESettings().Register();
            new JalbeNix.DeltaE.DeltaEService();
            new Brilato.Core.BarcodeService();
            new JalbeNix.NumberRecognition.NumberRecognitionSettings().Register();
            new JalbeNix.NumberRecognition.NumberRecognitionZoneSettings().Register();
            new JalbeNix.NumberRecognition.NumberRecognitionService();
            // The defect queue; its window is made where it is first shown.
            new JalbeNix.DefectQueue.DefectQueueService();
            // Telnet command "defect add|clear": test defects painted into the repeats.
            new TubeScan.Commands.AddDefectCommand();
            // Logs every settings change (SettingsLog.csv files) and hands out the per-repeat settings copies.
            new SettingsLogger();
            // Runs queued actions (production data, order notifications) in order on its own thread; stopped at the end.
            new Brilato.Core.Services.AsyncEventQueueService();
            // Tells distance monitoring and the feature services when a job has finished loading.
            new Services.JobService();
            // Pharma reverse on the inspection side: the accepted repeats, the rewind and the resync after it.
            new Services.PharmaService();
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
        /// Starts the telnet command server where the config file names an address, with the commands
        /// nothing else creates; the settings command runs its calls on this thread.
        /// </summary>
        private static CommandServer StartCommandServer(string address)
        {
            if (address == null) return null;
            new SettingsCommand();
            new LicenseCommand();
            var settings = ConfigurationManager.AppSettings;
            return CommandServer.Start(IPAddress.Parse(address), int.Parse(settings["TelnetPort"]), true, settings["TelnetLogin"], settings["TelnetPassword"]);
        }

        /// <summary>
        /// The services that hold WPF windows; they load only where WPF runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CreateWindowServices()
        {
            // Shows view models in windows with their views; first, as the window services' view models register views with it.
            new TubeScan.Services.MVVMService();
            // The main window's status line and popups (its interaction windows), in place of the 006 popup message
            // service; made on this, the window's, thread, whose dispatcher runs only with the window.
            new StatusMessageService();
            // Exit and the settings backup/restore of the main window (it holds the window).
            new Services.ApplicationService();
            new CameraStatusService();
            // The roll-map defect filter holds WPF colours.
            new JalbeNix.RollMap.Settings.DefectCategoryFilterSettings(true).Register();
            new JalbeNix.RollMap.Services.DefectCategoryFilterService();
            // The QLink production state with its roll-info input window (own window thread).
            new JalbeNix.QLink.Services.ProductionState.QLinkProductionService();
            // The QLink editor's settings with its roll-ticket source list (WPF view models).
            new JalbeNix.QLink.Settings.QLinkEditorSettings(true).Register();
            // Renames the roll or names the next one from the operator's roll-info input.
            new JalbeNix.QLink.Services.QLinkRollManagementService();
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
