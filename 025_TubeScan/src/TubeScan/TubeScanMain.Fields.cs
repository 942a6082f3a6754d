using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using AuxiliaryFunctions.WinAPI;
using CsvHelper;
using ImageUI;
using ImagingCore;
using ImagingCore.Contracts;
using Brilato.Core;
using Brilato.Core.DistanceMonitoring;
using Brilato.Core.InspectionConfig;
using Brilato.Core.SystemSettings;
using Brilato.Core.SystemSettings.QLink;
using JalbeNix.DeltaE;
using JalbeNix.Lanes;
using JalbeNix.NumberRecognition;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Interface;
using JalbeNix.Vision.Contracts;
using JalbeNix.WaitScreen.Resources;
using NLog;
using PerformanceMonitoring;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Reflection;
using TubeHardware;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Configuration.Inspection;
using TubeContracts.Configuration.EagleView;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Inspection;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;
using ICameraSettings = TubeContracts.Hardware.ICameraSettings;
using TubeScan;
using TubeScan.Inspection;
using TubeScan.RollMapWriting;
using TubeScan.Services;
using TubeStorage;
using TubeRecorder;
using TubeSpeedBaseAlgorithms;
using TubeSystem;
using TubeSystem.Workflow;
using TubeInterop;
using TubeWpfControls;
using System.Collections.Concurrent;
using System.Windows.Forms.Integration;
using System.Windows.Controls;
using System.ServiceModel;
// ReSharper disable PossibleNullReferenceException

namespace TubeScan
{
  /// <summary> Representation of the operator visualization.
  /// <para> Maintains the connections to the hardware and loads visualization settings. </para>
  /// </summary>
  public partial class TubeScanMain : Form, ITSDebug
  {
    /// <summary>
    /// Both lane states start at uint.MaxValue. This sentinel makes the first comparison always see
    /// a change.
    /// </summary>
    private uint lastActiveLanesState = uint.MaxValue;
        private uint currentActiveLanesState = uint.MaxValue;

        private List<Bitmap> m_cameraStatusIcons = new List<Bitmap>()
        {
            new Bitmap(Properties.Resources.iconInfo_16x16_gray),
            new Bitmap(Properties.Resources.iconInfo_16x16),
            new Bitmap(Properties.Resources.iconWarning_16x16),
            new Bitmap(Properties.Resources.iconError_16x16)
        };

        WorkflowNetCounterButtonViewState currentWorkflowNetCounterButtonViewState = WorkflowNetCounterButtonViewState.ShowNetCounter;

    /// <summary> Fast <see cref="T:ImagingCore.Contracts.IRegistration" /> algorithm using NCC with configurable sample spacing over an image.
    /// <para> Ignores any mask. Only for registration of unmasked images. </para></summary>
    private nqFastNcc64x64 fastNcc64x64 = new nqFastNcc64x64();
    /// <summary>
    /// The sum of squared differences registration.
    /// </summary>
    private IRegistration nqRegistrationSSD = new SumOfSquaredDifferencesAvx2();
    /// <summary>
    /// The sum of absolute differences registration.
    /// </summary>
    private IRegistration nqRegistrationSAD = new SumOfAbsoluteDifferencesAvx2();
    /// <summary>
    /// The mn CC offsetsx y
    /// </summary>
    private int[,] mNCCoffsetsXY = FillOffsets(4, 4);

    /// <summary> Penholder for painting measurement zones. </summary>
    private Pen penMeasurementZone = new Pen(Brushes.Lime, 2);

    /// <summary>
    /// MinValue sentinels make the first real repeat length or stripe height always count as
    /// changed.
    /// </summary>
    private double m_OldRepeatLength_mm = Double.MinValue;

    private int m_OldCameraStripeHeight_lines = Int32.MinValue;
    private int m_OldCameraRepeatHeightCorrected_lines = Int32.MinValue;


    private bool m_CurrentControlEnabledState = true;
    /// <summary> Extended Distance Monitoring Settings </summary>
    private IDistanceMonitoringSettings m_IDistanceMonitoringConfiguration = ServiceExtensions.Settings[SettingsType.DistanceMonitoringSettings] as IDistanceMonitoringSettings;

    /// <summary> Settings for the Defect View Enhancement function </summary>
    private IDefectViewEnhancementSettings m_DefectViewEnhancementSettings = ServiceExtensions.Settings[SettingsType.DefectViewEnhancementSettings] as IDefectViewEnhancementSettings;

    /// <summary> Settings for the defect view </summary>
    private DefectViewSettings m_DefectViewSettings = (DefectViewSettings)ServiceExtensions.Settings[SettingsType.DefectViewSettings];

    /// <summary> Input/Output control. </summary>
    private IIOControlSettings m_IOControlSettings = ((ISettingsService)ServiceExtensions.Services[ServiceType.SettingsService])[SettingsType.IOControl] as IIOControlSettings;

     /// <summary> PDFReporting settings parameter </summary>
    private IPdfReportSettings m_PdfReportSettings = ((ISettingsService)ServiceExtensions.Services[ServiceType.SettingsService])[SettingsType.PDFReporting] as IPdfReportSettings;

    /// <summary> Settings for the RollCounter function </summary>
    private IRollCounterSettings m_RollCounterSettings = (IRollCounterSettings)ServiceExtensions.Settings[SettingsType.RollCounter];

    /// <summary> Settings for the rollmap </summary>
    private IRollMapSettings m_RollMapSettings = ((ISettingsService)ServiceExtensions.Services[ServiceType.SettingsService])[SettingsType.RollMap] as IRollMapSettings;

    /// <summary> Reference to the status message service. </summary>
    private IStatusMessageService m_statusMessageService = ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService;
    /// <summary> Holds all settings belonging to the QLink-Rewinder function. </summary>
    private IQLinkRewinderSettings m_QLinkRewinderSettings = (IQLinkRewinderSettings)ServiceExtensions.Settings[SettingsType.QLinkRewinder];

    /// <summary> Manages glows based on the current <see cref="IBrilatoState" /> </summary>
    private IGlowManagerService m_GlowManager = (IGlowManagerService)ServiceExtensions.Services[ServiceType.GlowManagerService];

    /// <summary> Represents the current inspection process
    /// <para> Provided by the <see cref="ServiceType.InspectionService" /></para>
    /// </summary>
    internal InspectionService m_InspectionService = (InspectionService)ServiceExtensions.Services[ServiceType.InspectionService];

    private ISignalQueue m_SignalQueue = (ISignalQueue)ServiceExtensions.Services[ServiceType.SignalQueue];
    private ISignalOutput m_SignalOutput = (ISignalOutput)ServiceExtensions.Services[ServiceType.SignalOutput];
    private IPharmaService m_PharmaStateMachine = ServiceExtensions.Services[ServiceType.PharmaService] as IPharmaService;

    /// <summary> Holds all settings and configurations of the current Roll. </summary>
    private IRollSettings m_RollSettings = (IRollSettings)ServiceExtensions.Settings[SettingsType.RollSettings];

    /// <summary> Holds all settings and configurations for registration. </summary>
    private RegistrationSettings m_RegistrationSettings = (RegistrationSettings)ServiceExtensions.Settings[SettingsType.RegistrationSettings];

    /// <summary> Holds all settings and configurations for AutoWaste. </summary>
    private IAutoWasteSettings m_AutoWasteSettings = (IAutoWasteSettings)ServiceExtensions.Settings[SettingsType.AutoWasteSettings];

    ///<summary>Holds all settings and configurations for LR color inspection</summary>
    private LRColorInspectionSettings m_LRColorSettings = (LRColorInspectionSettings)ServiceExtensions.Settings[SettingsType.LowResolutionColorInspectionSettings];
    ///<summary>Holds all settings and configurations for LR defect inspection</summary>
    private LRDefectInspectionSettings m_LRDefectSettings = (LRDefectInspectionSettings)ServiceExtensions.Settings[SettingsType.LowResolutionDefectInspectionSettings];
    ///<summary>Holds all settings and configurations for LR light inspection</summary>
    private LRLightInspectionSettings m_LRLightSettings = (LRLightInspectionSettings)ServiceExtensions.Settings[SettingsType.LowResolutionLightInspectionSettings];
    ///<summary>Holds all settings and configurations for HR color inspection</summary>
    private HRColorInspectionSettings m_HRColorSettings = (HRColorInspectionSettings)ServiceExtensions.Settings[SettingsType.HighResolutionColorInspectionSettings];
    ///<summary>Holds all settings and configurations for HR defect inspection</summary>
    private HRDefectInspectionSettings m_HRDefectSettings = (HRDefectInspectionSettings)ServiceExtensions.Settings[SettingsType.HighResolutionDefectInspectionSettings];
    ///<summary>Holds all settings and configurations for HR light inspection</summary>
    private HRLightInspectionSettings m_HRLightSettings = (HRLightInspectionSettings)ServiceExtensions.Settings[SettingsType.HighResolutionLightInspectionSettings];

    /// <summary> Settings for the Measurement function </summary>
    private MeasurementSettings m_MeasurementSettings = (MeasurementSettings)ServiceExtensions.Settings[SettingsType.MeasurementSettings];

    /// <summary> Defect queue service. </summary>
    private IDefectQueueService m_DefectQueueService = (IDefectQueueService)ServiceExtensions.Services[ServiceType.DefectQueueService];

    /// <summary>
    /// Whether or not to show the message about data overrun result.
    /// </summary>
    private bool showDataOverrunMessage = true;

    /// <summary>
    /// Stores the sync led state for the web interface
    /// </summary>
    private SyncLed m_SyncLed = SyncLed.Green;

    /// <summary>
    /// Holds the last sync led state, for checking when the sync led changed its state
    /// </summary>
    private SyncLed m_LastSyncLed = SyncLed.Green;

    /// <summary> Holds all settings and configurations for the pdf comparison. </summary>
    private Brilato.Core.SystemSettings.PdfComparisonSettings PdfComparisonSettings = (Brilato.Core.SystemSettings.PdfComparisonSettings)((ISettingsService)ServiceExtensions.Services[ServiceType.SettingsService])[SettingsType.PDFComparison];

    /// <summary> The IO service. </summary>
    private IIOControlService m_IOControlService = (IIOControlService)ServiceExtensions.Services[ServiceType.IOControlService];

    /// <summary> The exit window. </summary>
    private ExitWindow exitWindow = new ExitWindow();

    /// <summary> The live average window. </summary>
    private LiveAverageWindowWPF liveAverageWindowWPF = new LiveAverageWindowWPF();
    /// <summary> The form back color. </summary>
    private Color frmBackColor = Color.FromArgb(172, 177, 181);

    /// <summary> The lane pen color. </summary>
    /// <remarks> Used to determine additional lanes, can be changed to allow 
    /// different snapshot lane color </remarks>
    private Color lanePenColor = Color.Red;

    /// <summary> Object for asynchronous blob filter handling </summary>
    private object lockBlobFilter = new object();

    /// <summary> Update the center image in the defect maximize function </summary>
    private bool mUpdateDefectImage = true;

    ///<summary>The Wasteremovaldection Service.</summary>
    private JalbeNix.ServiceRegistry.IWasteRemovalDetection wasteRemovalService = ServiceExtensions.Services[ServiceType.WasteRemovalDetection] as IWasteRemovalDetection;

    private bool butLiveViewIsStartButton = true;

    private string SpeedStobeString = string.Empty;

    /// <summary> The missed trigger list. </summary>
    private MissedTriggerList m_MissedTriggerList = new MissedTriggerList();
    ///<summary> Time between speed measurements to avoid spamming the error log</summary>
    private readonly long longSpeedMesurementIntervalInTicks = Stopwatch.Frequency * 15;
    /// <summary>
    /// The last argument names the parent measure. Overall, AutoWaste, BlobInfo and Inspected
    /// processing all nest under "Repeat Processing" this way. The factor 1e6 matches the µs unit.
    /// </summary>
    private IMeasure m_RepeatProcessing = PerfMonService.GetMeasure(MeasureType.InspectionMeasure, "Repeat Processing", "µs", 1e6, null, "NormalInspectionTask (Stripes Arrived)");
    private IMeasure m_StrobeProcessing = PerfMonService.GetMeasure(MeasureType.InspectionMeasure, "Strobe Processing", "µs", 1e6, null, "Repeat Processing");
    private IMeasure m_OverallInspectionProcessing = PerfMonService.GetMeasure(MeasureType.InspectionMeasure, "Inspection Overall Processing", "µs", 1e6, null, "Repeat Processing");
    private IMeasure m_FineCoarseProcessing =PerfMonService.GetMeasure(MeasureType.InspectionMeasure, "Fine/Coarse Processing", "µs", 1e6, null, "Inspection Overall Processing");
    private IMeasure m_AutoWasteProcessing =PerfMonService.GetMeasure(MeasureType.InspectionMeasure, "AutoWaste Processing", "µs", 1e6, null, "Inspection Overall Processing");
    private IMeasure m_BlobInfoExtraction =PerfMonService.GetMeasure(MeasureType.InspectionMeasure, "BlobInfo Extraction", "µs", 1e6, null, "Inspection Overall Processing");
    private IMeasure m_InspectedProcessing =PerfMonService.GetMeasure(MeasureType.InspectionMeasure, "Inspected Processing", "µs", 1e6, null, "Inspection Overall Processing");

    /// <summary>
    /// -1 means no defect is currently selected.
    /// </summary>
    private int lastDefectSelectedDefectStorageIndex = -1;
    private int lastDefectSelectedEventStorageIndex = -1;
    /// <summary>
    /// This holds the dispatcher of the thread that builds the form, which is the UI thread. Field
    /// initializers run before the constructor body.
    /// </summary>
    private Dispatcher m_Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

    /// <summary> Updates the strobe window. </summary>
    private StrobeWindowUpdater m_StrobeWindowUpdater = new StrobeWindowUpdater();

    /// <summary> The averaging settings (window size) </summary>
    private AveragingSettings m_AveragingSettings = ((AveragingSettings)ServiceExtensions.Settings[SettingsType.AveragingSetting]);

    private IQLinkRewinderSettings m_RewinderSettings = (IQLinkRewinderSettings)ServiceExtensions.Settings[SettingsType.QLinkRewinder];

    private IQLinkSignalService m_QLinkSignalService = (IQLinkSignalService)ServiceExtensions.Services[ServiceType.QLinkSignalService];
    private IRollCounterWriteService m_RollCounter = (IRollCounterWriteService)ServiceExtensions.Services[ServiceType.RollCounterWrite];
    private IDefectQueueSettings m_DefectQueueSettings = ServiceExtensions.Settings[SettingsType.DefectQueueSetting] as IDefectQueueSettings;

    /// <summary> Settings for the placement function </summary>
    private IPlacementSettings m_PlacementSettings = ((IPlacementSettings)ServiceExtensions.Settings[SettingsType.Placement]);

    /// <summary> Settings dealing with PDF rendering and Defect selection </summary>
    private IPdfReportService m_PdfReportService = (IPdfReportService)ServiceExtensions.Services[ServiceType.PdfReportService];

    private IDistortionService m_distortion = (IDistortionService)ServiceExtensions.Services[ServiceType.DistortionService];

    /// <summary> The cameras QLink configuration. </summary>

    private QLinkConfiguration m_QLinkConfig = ((QLinkConfiguration)ServiceExtensions.Settings[SettingsType.QLink]);

    private DefectFileService m_DefectFileService = ServiceExtensions.Services[ServiceType.DefectFileService] as DefectFileService;
    private IStorageService m_StorageService = ((IStorageService)ServiceExtensions.Services[ServiceType.StorageService]);


    /// <summary> The inspection settings. </summary>
    private IInspectionSettings m_InspectionSettings = ((IInspectionSettings)ServiceExtensions.Settings[SettingsType.InspectionSettings]);

    /// <summary> The cylinders settings. </summary>
    private CylindersSettings m_CylindersSettings = (CylindersSettings)ServiceExtensions.Settings[SettingsType.CylinderSettings];

    /// <summary>
    /// The order service.
    /// </summary>
    private IOrderService m_OrderService = ServiceExtensions.Services[ServiceType.OrderService] as IOrderService;
    /// <summary> The clear label inspection settings. </summary>
    private IClearLabelInspectionSettings m_ClearLabelInspectionSettings = ((IClearLabelInspectionSettings)ServiceExtensions.Settings[SettingsType.ClearLabelInspectionSettings]);

    /// <summary> Cameras installed in the system </summary>

    /// <summary> The hardware settings. </summary>
    private HardwareSettings m_HardwareSettings = ((HardwareSettings)ServiceExtensions.Settings[SettingsType.HardwareSetting]);

    /// <summary>
    /// Access Camera Info
    /// </summary>
    private ICameraInfoService m_cameraInfoService = (ICameraInfoService)ServiceExtensions.Services[ServiceType.HardwareInfoService];

    /// <summary>
    /// The ZoneProcessing settings
    /// </summary>
    private ZoneProcessingSettings m_ZoneProcessingSettings = ((ZoneProcessingSettings)ServiceExtensions.Settings[SettingsType.ZoneProcessing]);


    /// <summary> The AutoMatrix detection settings. </summary>
    private AutoMatrixDetectionSettings m_AutoMatrixDetectionSettings = ((AutoMatrixDetectionSettings)ServiceExtensions.Settings[SettingsType.AutoMatrixDetectionSetting]);

    /// <summary> The AutoMatrix magic wand tool settings. </summary>
    private AutoMatrixMagicWandToolSettings m_AutoMatrixMagicWandToolSettings = ((AutoMatrixMagicWandToolSettings)ServiceExtensions.Settings[SettingsType.AutoMatrixSetting]);

    /// <summary> The webviewing setting. </summary>
    private IWebViewingSettings m_WebViewingSetting = ((IWebViewingSettings)ServiceExtensions.Settings[SettingsType.WebViewingSetting]);

    /// <summary> The lane service. </summary>
    private LaneService m_LaneService = (LaneService)ServiceExtensions.Services[ServiceType.LaneService];

    /// <summary> Service to control the MVVM UI (Web Break Detection and Operator UI). </summary>
    private IMVVMService m_MVVMService = (IMVVMService)ServiceExtensions.Services[ServiceType.MVVMService];

    /// <summary> The scan mode inspection settings. </summary>
    private IScanModeInspectionSetting m_ScanModeInspectionSettings = (IScanModeInspectionSetting)ServiceExtensions.Settings[SettingsType.ScanModeInspection];

    /// <summary> Holds all settings to handle the image data correctly. </summary>
    private IImageAcquisitionSettings m_ImageAcquisitionSettings = ((IImageAcquisitionSettings)ServiceExtensions.Settings[SettingsType.ImageAcquisitionSettings]);

    /// <summary> Holds all settings to handle the IO signals correctly. </summary>
    private IUserIOSettings m_UserIOSettings = ((IUserIOSettings)ServiceExtensions.Settings[SettingsType.UserIO]);

    /// <summary> The delta e analysis instance </summary>
    private DeltaEService m_DeltaEService = (JalbeNix.DeltaE.DeltaEService)ServiceExtensions.Services[ServiceType.DeltaEService];

    /// <summary> The number recognition analysis instance. </summary>
    private NumberRecognitionService m_NumberRecognitionService = (JalbeNix.NumberRecognition.NumberRecognitionService)ServiceExtensions.Services[ServiceType.NumberRecognitionService];

    /// <summary> The barcode service. </summary>
    private BarcodeService m_BarcodeService = (BarcodeService)ServiceExtensions.Services[ServiceType.BarcodeService];

    /// <summary> Access to the common camera settings. </summary>
    private ICameraSettings m_CameraSettings = ((ICameraSettings)ServiceExtensions.Settings[SettingsType.Camera]);

    /// <summary> Access to the EagleView camera image settings. </summary>
    private IEagleViewCameraImage m_EagleViewCameraImageSettings = ((IEagleViewCameraImage)ServiceExtensions.Settings[SettingsType.EagleViewCameraImage]);

    /// <summary> The snapshot recording settings. </summary>
    private SnapshotRecordingSettings m_SnapshotRecordingSettings = ((SnapshotRecordingSettings)ServiceExtensions.Settings[SettingsType.SnapshotRecordingSettings]);

    private nqIlluminationSetting m_EagleViewIlluminationSettings = ((EagleViewIlluminationSettings)ServiceExtensions.Settings[SettingsType.EagleViewIllumination]);

    /// <summary> The stripe camera illumination settings. </summary>
    private StrobeIlluminationSettings m_StrobeIlluminationSettings = ((StrobeIlluminationSettings)ServiceExtensions.Settings[SettingsType.StrobeIlluminationSetting]);

    private UserControlScaleService m_UserControlScaleService = (UserControlScaleService)ServiceExtensions.Services[ServiceType.UIScalingService];

    private IUISettings m_UISettings = ((IUISettings)ServiceExtensions.Settings[SettingsType.UISettings]);

    private IQLinkProductionService m_QLinkProductionService = ServiceExtensions.Services[ServiceType.QLinkProductionService] as IQLinkProductionService;

    private ZoneSettings m_ZoneSettings = ((ZoneSettings)ServiceExtensions.Settings[SettingsType.ZoneSetting]);

    private IReferenceImageProvider m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageProvider;
    private IReferenceValidationService m_ReferenceValidationService = ServiceExtensions.Services[ServiceType.IReferenceValidationService] as IReferenceValidationService;
    private IStatusMessageService m_StatusMessageService = ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService;

    private IStatisticsService m_StatisticsService = (IStatisticsService)ServiceExtensions.Services[ServiceType.Statistics];

    private SnapshotLaneService m_SnapshotLaneService = (SnapshotLaneService)ServiceExtensions.Services[ServiceType.SnapshotService];

    private SettingsLogger m_SettingsLoggerService = ServiceExtensions.Services[ServiceType.SettingsLogger] as SettingsLogger;

    private JalbeNix.ServiceRegistry.ILaneDividerSettings m_LaneDividerSettings = (JalbeNix.ServiceRegistry.ILaneDividerSettings)JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.LaneDivider];

    private IQLinkSettings m_QLinkSettings = (IQLinkSettings)JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.QLink];

    private PharmaReverseWarner m_ReverseWarner = new PharmaReverseWarner();

    private TubeScan.RollMapWriting.RollMapWriter m_RollmapWriter = new TubeScan.RollMapWriting.RollMapWriter();

    private  ITicketArchiver m_TicketArchiver = ServiceExtensions.Services[ServiceType.TicketArchiver] as ITicketArchiver;

   
        public TubeScanMain(IWaitScreen appLoader)
        {

            // A WPF Application object is needed for the hosted WPF windows. It is created only
            // when none exists yet, because a process can hold only one.
            if (System.Windows.Application.Current == null)
            {
                System.Windows.Application app = new System.Windows.Application();
                // With OnExplicitShutdown, closing a WPF window does not end the WPF application.
                // Only an explicit Shutdown call does.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            // The static instance is set before anything else that could fail, so other code can
            // reach the form while it is still being built.
            Instance = this;


            try
            {
                // "_Total" reads the CPU load of all processors together. On a machine whose
                // counter registry is broken, this constructor throws.
                performanceCounterCpuUsage = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total");
            }
            catch (Exception ex)
            {
                log.Warn(ex, "Need to fix performance counters. Elevating to admin mode.");
                // we assume the performance counters are corrupted and reset them accordingly.
                nqMessageBox.Show("Please allow TubeScan to reset Performance counters in Admin mode.");
                // The counter could not be created, so this process restarts itself with the
                // /FixPerformanceCounters argument and waits for it to finish. The operator is
                // told first because the child process is expected to ask for admin rights.
                int result = Processes.RunAndWait(System.Reflection.Assembly.GetEntryAssembly().Location, new string[] { "/FixPerformanceCounters" });
                // A non-zero exit code is only logged. Startup carries on and the counter is
                // created again in the next step.
                if (result != 0)
                {
                    log.Warn("Resetting of performance counters returned error code {0}", result);
                }
                // This second attempt is not guarded. If the reset did not help, the exception
                // leaves the constructor and the main form is never built.
                performanceCounterCpuUsage = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total");
                // This is logged as a success whenever the second construction does not throw,
                // even after a non-zero exit code from the reset process.
                log.Info("Successfully reset performance counters.");
            }


            (ServiceExtensions.Services[ServiceType.StorageService] as IStorageService).SystemLoad += OnSystemLoad;

            // Progress text goes to the wait screen before each slow step, so the operator can see
            // which step startup is stuck on.
            appLoader.ReportProgress(Translations.LOADING_GUI);
            // InitializeComponent must run before anything that touches designer controls, such as
            // lblDefectsInQueue or the panels added below.
            InitializeComponent();
            
            JobService.TubeScanMainForm = this;
            ApplicationService.TubeScanMainForm = this;
            
            // The label's right edge is stored while the label is still at its designer position.
            // It serves as a fixed anchor when the queue counter text changes width.
            m_QueueCounterRight = lblDefectsInQueue.Right;

            appLoader.ReportProgress(Translations.LOADING_LANES);
            GenerateLaneSizeButtons();
            GenerateDefectCountButtons();

            // These panels are added to the form's own control collection, so they are laid out at
            // form level and not inside their designer parent.
            Controls.Add(panel_RepeatZone);
            Controls.Add(panel_LaneButtonsExtended);

            appLoader.ReportProgress(Translations.LOADING_INERNALINSPECTIONSETTINGS);


            // The settings directory is set before any inspection object is built, so camera
            // settings load from the configuration path.
            CameraService.SettingsDirectory = Directories.PathConfig;
            // Create our inspection controlls
            m_featureControl = new FeatureControl(this);
            // The same feature control, averaging creator and registration instance are handed to
            // both the inspection and the reference handling. Both work on shared state, so they
            // must not get separate copies.
            mAveragingMinMaxCreator = AveragingMinMaxCreator.Instance;
            m_RepeatRegistration = new RepeatRegistration();
            m_RepeatInspection = new RepeatInspection(
                                                      m_RepeatRegistration,
                                                      m_featureControl,
                                                      mAveragingMinMaxCreator,
                                                      Brilato.Core.TextInspection.TextInspectionControl.Instance, 
                                                      Brilato.Core.TextureInspection.TextureInspectionControl.Instance
                                                      );
            m_RepeatInspection.ShowLiveAverage += _inv_WPFShowAverageImage;

            // The coarse inspection raises its own live-average event, so it is subscribed to the
            // same handler as the repeat inspection.
            m_RepeatInspection.m_CoarseInspection.ShowLiveAverage += _inv_WPFShowAverageImage;
            m_RepeatReferenceHandling = new RepeatReferenceHandling(
                                                                    m_RepeatRegistration,
                                                                    m_RepeatInspection,
                                                                    mAveragingMinMaxCreator,
                                                                    m_featureControl
                                                                    );
            // Controls stay disabled while the min/max reference is being generated and are
            // enabled again when it finishes. The handlers hold the form alive for as long as the
            // reference handling lives.
            m_RepeatReferenceHandling.MinMaxGenerationStarted += () => { DisableControls(); };
            m_RepeatReferenceHandling.MinMaxGenerationFinished += () => { EnableControls(); };
            m_RepeatReferenceHandling.ShadowChanged += (x) => { DebugOutput.DebugShadowEvent(x); };
            // Subscribed last, so the handler cannot fire before the rest of the form is set up.
            m_InspectionService.InspectionChanged += OnInspectionChanged;
        }

        private void OnInspectionChanged(object arg1, InspectionChangedEventArgs arg2)
        {
            // The roll map window is only minimized when inspection turns off. Turning inspection
            // on does not restore it.
            if (!m_InspectionService.InspectionEnabled)
            {
                MinimizeDynamicRollMapWindow();
            }
        }

        private void OnSystemLoad(IStorage obj)
        {
            // Called from the storage service's SystemLoad event, which may not run on the UI
            // thread.
            m_QLinkSignalService.Clear();
        }

        #region Form Control
        /// <summary> The wnd proc.
        /// <para> The default WndProc handles registered messages as WM_USER + 1 </para> </summary>
        /// <param name="m"> The m. </param>
        protected override void WndProc(ref Message m)
        {
            // A custom close request. It is always swallowed here and never reaches the default
            // WndProc, even when its parameters do not match.
            if (m.Msg == WM_MY_TUBESCANCLOSE)
            {
                // The form closes only when the parameters say the session is shutting down
                // because the power line is down. Both values are cast through uint so that flag
                // values with the high bit set still compare correctly as int.
                if (m.WParam.ToInt32() == (int)(uint)WinAPI.ActionTakenForOurSession.Shutdown && m.LParam.ToInt32() == (int)(uint)WinAPI.PowerLineStatusType.PowerLineDown)
                {
                    // Both flags are set before closing is called, because the closing handler
                    // reads them. PowerLineDown stops it from shutting down the controller.
                    PowerLineDown = true;
                    ShouldShutdownSystem = true;
                    // the TubeScanMain_FormClosing checks the PowerLineDown property and will not shut down the controller if set.
                    TubeScanMain_FormClosing(this, new FormClosingEventArgs(CloseReason.ApplicationExitCall, false));
                }
                return;
            }
            else if (m.Msg == WM_QUERYENDSESSION)
            {
                // A Windows shutdown request runs the closing logic directly and then returns
                // without calling base.WndProc, so the message is not passed on to the default
                // handler.
                TubeScanMain_FormClosing(this, new FormClosingEventArgs(CloseReason.WindowsShutDown, false));
                m.Result = (IntPtr)1;
                return;
            }

            base.WndProc(ref m);
        }
       
        

        /// <summary> The tube scan main_ activated. </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The e. </param>
        private void TubeScanMain_Activated(object sender, EventArgs e)
        {
            // We don't want to be able to focus a minimized form.
            if (!CanFocus)
            {
                // A form that cannot take focus, for example a minimized one, is sent to the back
                // when activated and does not take focus from other windows.
                this.SendToBack();
                return;
            }
            // give the focus back to the table rewinder
            m_TableRewinderController?.Minimize();
        }


        #endregion


    }
}
