/*
 * Holds production-wide runtime state and keeps derived processing objects in step with the
 * settings. Field initializers fetch settings objects and services from ServiceRegistry. The
 * constructor then subscribes to their change events. Those handlers either rebuild the edge
 * detector in ConfigureCannyFeatureDetector or forward a repeat-configuration update to the order
 * service. Flag properties raise static events or SystemProvider events when their value changes.
 * nqEye_NumberOfLinesToSkipFromTopDuringCopyStripe derives, per stripe camera, how many top lines
 * to skip when copying a stripe. Dispose(true) removes the subscriptions made in the constructor,
 * and a job load reallocates the white-balance buffer flags.
 */
#region Using

using JalbeNix.ServiceRegistry;
using JalbeNix.Utils;
using AuxiliaryFunctions.IO;
using Canny;
using TubeAlgorithms;
using Brilato.Core.Services.QLinkConnect;
using Brilato.Core.SystemSettings;
using Brilato.Licensing;
using NLog;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeSystem.Workflow;
using TubeSpeedAlgorithms;
using Brilato.Core.Services;

#endregion

namespace Brilato.Core;

public class tsProductionData : IDisposable
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    #region Fields
    /// <summary>
    /// The `as` cast yields null if the registry holds no license service or one of another type.
    /// Several members below call it without a null check.
    /// </summary>
    private readonly ILicenseService m_licenseService = ServiceRegistry.Services[ServiceType.LicenseService] as ILicenseService;
    public Color DebugLiveImageFillColor = Color.Black;

    public static tsProductionData Instance;

    /// <summary>
    /// Starts as stopped. It is volatile because the setter may run on a different thread from the
    /// readers.
    /// </summary>
    private volatile bool machineStopped = true;
    #endregion

    #region Constructor
    /// <summary>
    /// Field initializers run before this body, so the m_ settings and service fields are already
    /// fetched from the registry here. The null checks skip any entry that is absent or of the
    /// wrong type.
    /// </summary>
    public tsProductionData()
    {
        if (m_RollSettings != null)
        {
            // The handler is wrapped through Invoker and As before it is added. Dispose(bool)
            // builds the same wrapping again for the matching removal.
            m_RollSettings.PropertyChanged += ((Invoker<object, PropertyChangedEventArgs>)new Action<object, PropertyChangedEventArgs>(OnRollSettingsChanged)).As<PropertyChangedEventHandler>();
        }
        if (m_WebViewingSettings != null)
        {
            m_WebViewingSettings.PropertyChanged += OnWebViewingSettingsChanged;
        }
        if (m_ScanModeInspectionSettings != null)
        {
            m_ScanModeInspectionSettings.PropertyChanged += OnScanModeInspectionSettingsChanged;
        }
        if (m_HardwareSettings != null)
        {
            m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
        }
        if (m_LaneService != null)
        {
            m_LaneService.LanesChanged += OnLanesChanged;
        }
        if (m_EdgeDetectionSettings != null)
        {
            m_EdgeDetectionSettings.PropertyChanged += OnEdgeDetectionSettingsChanged;
        }
        // JobLoad leads to InitAfterLoad, so each loaded job resizes UseWhiteBalanceShadowBuffer
        // to the current camera count.
        StorageService.JobLoad += OnJobLoad;
    }

    private void OnEdgeDetectionSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        ConfigureCannyFeatureDetector();
    }

    /// <summary>
    /// Only two property names are acted on, and every other change is ignored. The aligned total
    /// width is the maxWidth passed to the edge detector, so that change rebuilds the detector.
    /// </summary>
    private void OnScanModeInspectionSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(IScanModeInspectionSetting.StripeWidthNumberOfUsedPixels):
            {
                // This is the only caller in this class that passes settingsChanged false. Every
                // other handler passes true.
                UpdateRepeatConfig(settingsChanged: false);
                return; // no sense in running the other local statements below
            }
            case nameof(IScanModeInspectionSetting.AlignedStripeWidthTotalNumberOfUsedPixels):
            {
                ConfigureCannyFeatureDetector();
                return;
            }
        }
    }

    private void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IWebViewingSettings.RotateLiveImage))
        {
            UpdateRepeatConfig(settingsChanged: true);
        }
    }

    private void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HardwareSettings.StripeCameraResolutionMM))
        {
            UpdateRepeatConfig(settingsChanged: true);
        }
    }

    /// <summary>
    /// The height limit in lines is the maxHeight passed to the edge detector, so it triggers a
    /// rebuild. Lane count and physical repeat height only refresh the repeat configuration.
    /// </summary>
    private void OnRollSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(IRollSettings.ImagesPerLane):
            case nameof(IRollSettings.PhysicalRepeatHeight_mm):
            {
                UpdateRepeatConfig(settingsChanged: true);
                return;
            }
            case nameof(IRollSettings.MaxCameraRepeatHeight_lines):
            {
                ConfigureCannyFeatureDetector();
                return;
            }
        }
    }

    private void OnLanesChanged(object sender, bool allChanged)
    {
        UpdateRepeatConfig(settingsChanged: true);
    }

    /// <summary>
    /// The null-conditional call makes this a no-op while no order service is registered.
    /// </summary>
    public void UpdateRepeatConfig(bool settingsChanged)
    {
        s_OrderService?.UpdateRepeatConfig(settingsChanged);
    }

    public bool MachineStopped
    {
        get { return machineStopped; }
        set
        {
            // The event fires only on a real transition. Assigning the current value again raises
            // nothing.
            if (machineStopped != value)
            {
                machineStopped = value;
                RaiseMachineStoppedStateChanged(machineStopped);
            }
        }
    }

    public bool ShowLiveImages = true;
    public bool RaiseNewTraversingCameraImageEvent = true;
    private volatile int mSimulationXOffset = 0;

    private StripeCameraSettings m_StripeCameraSettings = ServiceRegistry.Settings[SettingsType.StripeCameraSettings] as StripeCameraSettings;

    public bool MakeFilm = false;

    /// <summary>
    /// Holds one zero entry until UpdateNumberOfLinesToSkipFromTopDuringCopyStripe replaces it with
    /// one entry per camera.
    /// </summary>
    public int[] NumberOfLinesToSkipFromTopDuringCopyStripe = new int[1];
    private bool stripeLEDCodeDontShowAgain = true;
    public readonly object StripeLEDCodeDialogsTogglerLock = new();

    private IRollCounterReadService m_RollCounter = ServiceRegistry.Services[ServiceType.RollCounterService] as IRollCounterReadService;

    private bool inspectionHasRunOnLastRepeat = false;

    private IRollSettings m_RollSettings = ServiceRegistry.Settings[SettingsType.RollSettings] as IRollSettings;
    private HardwareSettings m_HardwareSettings = ServiceRegistry.Settings[SettingsType.HardwareSettings] as HardwareSettings;
    private IWebViewingSettings m_WebViewingSettings = ServiceRegistry.Settings[SettingsType.WebViewingSettings] as IWebViewingSettings;
    private ILaneService m_LaneService = ServiceRegistry.Services[ServiceType.LaneService] as ILaneService;
    private IScanModeInspectionSetting m_ScanModeInspectionSettings = ServiceRegistry.Settings[SettingsType.ScanModeInspectionSettings] as IScanModeInspectionSetting;
    private IRollMapSettings m_RollMapSettings = ServiceRegistry.Settings[SettingsType.RollMapSettings] as IRollMapSettings;
    private IInspectionSettings m_InspectionSettings = ServiceRegistry.Settings[SettingsType.InspectionSettings] as IInspectionSettings;
    private SnapshotRecordingSettings m_SnapshotRecordingSettings = ServiceRegistry.Settings[SettingsType.SnapshotRecordingSettings] as SnapshotRecordingSettings;
    private EdgeDetectionSettings m_EdgeDetectionSettings = ServiceRegistry.Settings[SettingsType.EdgeDetectionSettings] as EdgeDetectionSettings;

    public bool DisableLiveImageLayout = false;
    public nqZoneProcessing ZoneProcessing;

    private bool showDebugButtons = false;
    private bool showDMDebugPage = false;
    private bool showTCDebugPage = false;
    private bool showWorkflowDebugPage = false;
    private bool showFilmRecorderPage = false;
    public ICanny CannyFeatureDetector;
    private IQLinkProductionService m_QLinkProductionService = ServiceRegistry.Services[ServiceType.QLinkProductionService] as IQLinkProductionService;
    #endregion

    #region Properties
    /// <summary>
    /// Unlike the other flag setters, this one raises EvtSetSimulationXOffset on every assignment,
    /// even when the value is unchanged.
    /// </summary>
    public int SimulationXOffset
    {
        get { return mSimulationXOffset; }
        set
        {
            mSimulationXOffset = value;
            RaiseSetSimulationXOffset(mSimulationXOffset);
        }
    }

    /// <summary>
    /// On a change, the static event is raised first, with the roll counter's repeat index. A QLink
    /// notification is then built only while the workflow license is active and production is
    /// running.
    /// </summary>
    public bool InspectionHasRunOnLastRepeat
    {
        get { return inspectionHasRunOnLastRepeat; }
        set
        {
            if (inspectionHasRunOnLastRepeat != value)
            {
                inspectionHasRunOnLastRepeat = value;
                InspectionHasRunOnLastRepeatChanged(inspectionHasRunOnLastRepeat, (ulong)m_RollCounter.RepeatIndex);
                if (m_licenseService.IsRunningWorkflow() && m_QLinkProductionService.IsInProduction)
                {
                    // true maps to InspectionStart and false to InspectionStop. The notification
                    // captures the current roll ticket and order at this moment.
                    ConnectNotificationType notificationType = inspectionHasRunOnLastRepeat ? ConnectNotificationType.InspectionStart : ConnectNotificationType.InspectionStop;
                    var notification = new ConnectNotification(notificationType, s_OrderService.CurrentRollTicket, s_OrderService.Current);
                    var asyncEventQueueService = ServiceRegistry.Services[ServiceType.AsyncEventQueueService] as IAsyncEventQueueService;
                    // The notification service is looked up when the queued action runs, not now.
                    // If that lookup fails, the call is skipped. A missing queue service and a
                    // false result from Enqueue both end in the log line below.
                    if (asyncEventQueueService == null || !asyncEventQueueService.Enqueue(() => (ServiceRegistry.Services[ServiceType.QLinkConnectNotificationService] as IQLinkConnectNotificationService)?.RaiseInspectionEvent(notification)))
                    {
                        logger.Info("Couldn't enqueue InspectionStop Event.");
                    }
                }
            }
        }
    }

    /// <summary>
    /// This and the next four debug-page flags share one rule: the SystemProvider event is raised
    /// only when the stored value actually changes.
    /// </summary>
    public bool ShowDebugButtons
    {
        get { return showDebugButtons; }
        set
        {
            if (value != showDebugButtons)
            {
                showDebugButtons = value;
                SystemProvider.Instance.RaiseToggleDebugButtonsEvent(showDebugButtons);
            }
        }
    }

    public bool ShowDMDebugPage
    {
        get { return showDMDebugPage; }
        set
        {
            if (value != showDMDebugPage)
            {
                showDMDebugPage = value;
                SystemProvider.Instance.RaiseToggleDMDebugPageEvent(showDMDebugPage);
            }
        }
    }

    public bool ShowTCDebugPage
    {
        get { return showTCDebugPage; }
        set
        {
            if (value != showTCDebugPage)
            {
                showTCDebugPage = value;
                SystemProvider.Instance.RaiseToggleTCDebugPageEvent(showTCDebugPage);
            }
        }
    }

    public bool ShowWorkflowDebugPage
    {
        get { return showWorkflowDebugPage; }
        set
        {
            if (value != showWorkflowDebugPage)
            {
                showWorkflowDebugPage = value;
                SystemProvider.Instance.RaiseToggleWorkflowDebugPageEvent(showWorkflowDebugPage);
            }
        }
    }

    public bool ShowFilmRecorderPage
    {
        get { return showFilmRecorderPage; }
        set
        {
            if (value != showFilmRecorderPage)
            {
                showFilmRecorderPage = value;
                SystemProvider.Instance.RaiseToggleFilmRecorderPageEvent(showFilmRecorderPage);
            }
        }
    }

    public volatile bool PauseNormalDataProcessing = false;
    public volatile bool NormalDataProcessingPaused = false;

    /// <summary>
    /// Reads false when Vision.Instance is null, so callers need no separate null check.
    /// </summary>
    public static bool CameraInitializedOK
    {
        get { return (Vision.Instance != null && Vision.Instance.CameraInitializedOK); }
    }

    /// <summary>
    /// Each static event starts with an empty handler, so the Raise methods below can invoke it
    /// without a null check. The empty handler can't be removed.
    /// </summary>
    public static event InspectionHasRunOnLastRepeatChangedEventHandler InspectionHasRunOnLastRepeatChanged = (a, b) => { };

    #region events

    public delegate void SetSkipStripeHandler(int[] aNumberOfStripes);

    public static event SetSkipStripeHandler EvtSetSkipStripe = a => { };

    public delegate void SetSimulationXOffsetHandler(int aSimulationXOffset);

    public static event SetSimulationXOffsetHandler EvtSetSimulationXOffset = a => { };

    public delegate void MachineStoppedStateChangedHandler(bool machineStopped);

    public static event Action<bool> MachineStoppedStateChanged = a => { };


    public delegate void SetMissedTriggerAsEmergencyErrorHandler(int aNumberOfMissedTriggerAsEmergencyError);

    public static event SetMissedTriggerAsEmergencyErrorHandler EvtSetMissedTriggerAsEmergencyError =
        a => { };

    /// <summary>
    /// All three must hold: the settings switch, the dynamic roll map license and fine inspection
    /// being enabled.
    /// </summary>
    public bool RunDynamicRollMap => m_RollMapSettings.UseDynamicRollMap && m_licenseService.IsDynamicRollmapEnabled() && m_InspectionSettings.UseFineInspection;
    /// <summary>
    /// The command-line argument "SnapShotRecordingEnabled" turns recording on by itself. It
    /// bypasses both the settings switch and the HDRZP license check.
    /// </summary>
    public bool RunSnapshotRecording => (m_SnapshotRecordingSettings.SnapshotRecordingActivated && m_licenseService.IsLicenseFeatureEnabled(Licenses.HDRZP)) || AuxiliaryFunctions.CommandLineParser.Arguments.Instance["SnapShotRecordingEnabled"].IsSet;
    #endregion

    #endregion

    #region methods
    public delegate void NewMasterCameraStripeEventHandler(nint newMasterCameraStripe);
    public event NewMasterCameraStripeEventHandler NewMasterCameraStripeOnEagleViewEvent;

    /// <summary>
    /// Unlike the static events, this instance event has no default handler, so it is invoked only
    /// when a subscriber exists.
    /// </summary>
    public void RaiseNewMasterCameraStripeOnEagleViewEvent(nint newMasterCameraStripe)
    {
        if (NewMasterCameraStripeOnEagleViewEvent != null)
        {
            NewMasterCameraStripeOnEagleViewEvent(newMasterCameraStripe);
        }
    }

    public void InitAfterLoad()
    {
        // Allocates one flag per expected stripe camera, or one flag when hardware settings are
        // missing. A new array replaces the old one, so all flags reset to false.
        UseWhiteBalanceShadowBuffer = new bool[m_HardwareSettings == null ? 1 : m_HardwareSettings.NumberOfStripeCamerasExpected];
    }

    public void InitAfterCameraInitializiation()
    {
        ConfigureCannyFeatureDetector();
    }

    /// <summary>
    /// Replaces CannyFeatureDetector with a new instance sized to the aligned total stripe width
    /// and the maximum camera repeat height in lines. It runs after camera initialization and again
    /// on any edge-detection setting change, aligned-width change or repeat-height-in-lines change.
    /// </summary>
    private void ConfigureCannyFeatureDetector()
    {
        ICanny CreateCannyObject(int maxWidth, int maxHeight, float maxHysteresisThreshold, float minHysteresisThreshold, int gaussianMaskSize, float sigmaForGaussianKernel, bool performEdgeDilationTwice, float otsuThresholdBias, int otsuDilation, int edgeExtensionRadius)
        {            
            // Original and Optimized take the hysteresis, Gaussian and dilation parameters.
            // OtsuThreshold, and any value not listed, falls through to the Otsu feature map,
            // which takes the bias, the range 0 to 255, and square dilation and extension sizes
            // (for example, otsuDilation 3 gives Size(3, 3)).
            switch (m_InspectionSettings.CannyImplementationUsed)
            {
                case CannyImplementation.Original:
                    return new nqCanny(maxWidth, maxHeight, maxHysteresisThreshold, minHysteresisThreshold, gaussianMaskSize, sigmaForGaussianKernel, performEdgeDilationTwice, edgeExtensionRadius);
                case CannyImplementation.Optimized:
                    return new nqCannyOptimized(maxWidth, maxHeight, maxHysteresisThreshold, minHysteresisThreshold, gaussianMaskSize, sigmaForGaussianKernel, performEdgeDilationTwice, edgeExtensionRadius);
                case CannyImplementation.OtsuThreshold:
                default:
                    return new nqFeatureMapGaussianSobelOtsu(maxWidth, maxHeight, otsuThresholdBias, 0, 255, new Size(otsuDilation, otsuDilation), new Size(edgeExtensionRadius, edgeExtensionRadius));
            }
        }
        
        CannyFeatureDetector = CreateCannyObject(m_ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels, m_RollSettings.MaxCameraRepeatHeight_lines, m_EdgeDetectionSettings.MaxHysteresisThreshold,
            m_EdgeDetectionSettings.MinHysteresisThreshold, m_EdgeDetectionSettings.GaussianMaskSize, m_EdgeDetectionSettings.SigmaForGaussianKernel, m_EdgeDetectionSettings.PerformEdgeDilationTwice, m_EdgeDetectionSettings.OtsuThresholdBias, m_EdgeDetectionSettings.OtsuEdgeDilation, m_EdgeDetectionSettings.EdgeExtensionRadius);
        
    }

    /// <summary>
    /// Outside production this is a fixed TestDefectFilm folder under the debug path. In production
    /// it is the rollmap folder inside the current roll ticket's directory.
    /// </summary>
    public string DefectFilm => !m_QLinkProductionService.IsInProduction
                                             ? Path.Combine(Directories.PathDebug, "TestDefectFilm")
        : Path.Combine(s_OrderService.CurrentRollTicket.AbsoluteDirectory, "rollmap");

    public void UpdateNumberOfLinesToSkipFromTopDuringCopyStripe()
    {
        // In simulation the array is left unchanged, so it keeps its previous or initial one-entry
        // value.
        if (!AuxiliaryFunctions.CommandLineParser.UseSimArg.UseSimulation)
        {
            NumberOfLinesToSkipFromTopDuringCopyStripe = nqEye_NumberOfLinesToSkipFromTopDuringCopyStripe(
                m_WebViewingSettings.MirrorLeftRight,
                m_WebViewingSettings.MirrorUpDown,
                m_StripeCameraSettings.StripeCameraSensorHeightPX,
                m_ScanModeInspectionSettings.CameraStripeHeight_lines,
                m_ScanModeInspectionSettings.GlobalStripeOffset,
                m_ScanModeInspectionSettings.StripeOffsetArray(),
                m_StripeCameraSettings.AoiStartOffset,
                m_StripeCameraSettings.AoiExpansionSize);
        }
    }

    /// <summary>
    /// NumberOfLinesToSkipDuringCopyStripe controls ovelap of stripes.
    /// </summary>
    public int[] nqEye_NumberOfLinesToSkipFromTopDuringCopyStripe(bool leftRightMirror, bool upDownMirror, int sensorHeight, int requestedStripeHeight, int globalStripeOffset, int[] cameraStripeOffsets, int correctionOffset, int correctionExpansion)
    {
        int tmpSkipRefLines = default;
        // Vision.Instance must already be set, because AoiCalculators is read from it before any
        // check.
        var aoiCalculators = Vision.Instance.AoiCalculators;
        if (cameraStripeOffsets is null)
        {
            throw new ArgumentNullException(nameof(cameraStripeOffsets));
        }
        // Without per-camera calculators, only camera 0 is computed, from CameraUtils, using
        // globalStripeOffset plus cameraStripeOffsets[0], and a one-element array is returned.
        if (aoiCalculators == null)
        {

            AuxiliaryFunctions.Hardware.CameraUtils.ComputeStripeStartAndStripeHeight(leftRightMirror, m_StripeCameraSettings.CameraHShift, upDownMirror, m_StripeCameraSettings.CameraVShift, m_StripeCameraSettings.HiddenCameraAoiExtensionBottom, sensorHeight,
                requestedStripeHeight, globalStripeOffset + cameraStripeOffsets[0], correctionOffset, correctionExpansion, out _, out int camstart, out int camstop, out int expansion);

            // Example with mirroring: camstart 100, requestedStripeHeight 50, camstop 160 and
            // expansion 10 give end 150 and a skip of 160 + 10 - 150 = 20.
            if (upDownMirror)
            {
                var end = camstart + requestedStripeHeight;
                tmpSkipRefLines = camstop + expansion - end;
            }
            else
            {
                // Example without mirroring: camstart 120 and camstop 100 give a skip of 20.
                tmpSkipRefLines = camstart - camstop;
            }

            return [tmpSkipRefLines];
        }
        else
        {
            // One result per calculator, each using its own offset. cameraStripeOffsets therefore
            // needs at least as many entries as there are calculators, or the loop throws
            // IndexOutOfRangeException.
            var result = new int[aoiCalculators.Count];
            for (int i = 0, max = aoiCalculators.Count; i < max; i++)
            {
                aoiCalculators[i].Calculate(requestedStripeHeight, globalStripeOffset + cameraStripeOffsets[i], out tmpSkipRefLines);
                result[i] = tmpSkipRefLines;
            }
            return result;
        }
    }

    /// <summary>
    /// These static raisers call their events synchronously on the caller's thread.
    /// </summary>
    public static void RaiseSetSkipStripe(int[] aNumberOfStripes)
    {
        EvtSetSkipStripe(aNumberOfStripes);
    }

    public static void RaiseSetSimulationXOffset(int aSimulationXOffset)
    {
        EvtSetSimulationXOffset(aSimulationXOffset);
    }

    private static void RaiseMachineStoppedStateChanged(bool machineStopped)
    {
        MachineStoppedStateChanged(machineStopped);
    }

    public static void RaiseSetMissedTriggerAsEmergencyError(int aNumberOfMissedTriggerAsEmergencyError)
    {
        EvtSetMissedTriggerAsEmergencyError(aNumberOfMissedTriggerAsEmergencyError);
    }

    #region IDisposable Impl



    /// <summary>
    /// Dispose(true) removes the event subscriptions. SuppressFinalize then keeps the finalizer
    /// from running for this object.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The disposed flag makes repeated calls no-ops. The finalizer path passes false and
        // touches no other objects.
        if (!disposed)
        {
            if (disposing)
            {
                if (m_RollSettings != null)
                {
                    m_RollSettings.PropertyChanged -= ((Invoker<object, PropertyChangedEventArgs>)new Action<object, PropertyChangedEventArgs>(OnRollSettingsChanged)).As<PropertyChangedEventHandler>();
                }
                if (m_WebViewingSettings != null)
                {
                    m_WebViewingSettings.PropertyChanged -= OnWebViewingSettingsChanged;
                }
                if (m_ScanModeInspectionSettings != null)
                {
                    m_ScanModeInspectionSettings.PropertyChanged -= OnScanModeInspectionSettingsChanged;
                }
                if (m_HardwareSettings != null)
                {
                    m_HardwareSettings.PropertyChanged -= OnHardwareSettingsChanged;
                }
                if (m_LaneService != null)
                {
                    m_LaneService.LanesChanged -= OnLanesChanged;
                }
                if(m_EdgeDetectionSettings != null)
                {
                    m_EdgeDetectionSettings.PropertyChanged -= OnEdgeDetectionSettingsChanged;
                }
                StorageService.JobLoad -= OnJobLoad;
            }
            disposed = true;
        }
    }

    private void OnJobLoad(IStorage store)
    {
        InitAfterLoad();
    }

#pragma warning disable CA1063 // Implement IDisposable Correctly
    ~tsProductionData()
    {
        Dispose(false);
    }
    #endregion
    #endregion

    #region private methods

    /// <summary>
    /// Both are resolved from the registry on every access, so they follow the current registration
    /// and may be null.
    /// </summary>
    private static IStorageService StorageService => ServiceRegistry.Services[ServiceType.StorageService] as IStorageService;
    private static IOrderService s_OrderService => ServiceRegistry.Services[ServiceType.OrderService] as IOrderService;

    /// <summary>The ticket of the roll in production (the order service's).</summary>
    public IRollTicket CurrentRollTicket => s_OrderService?.CurrentRollTicket;

    public bool StripeLEDCodeDontShowAgain => stripeLEDCodeDontShowAgain;

    /// <summary>
    /// Stores the given value as is. It does not flip the current one.
    /// </summary>
    public void StripeLEDCodeDontShowMessageAgainToggle(bool aValue)
    {
        stripeLEDCodeDontShowAgain = aValue;
    }

    /// <summary>
    /// Set once by Dispose(bool) and never cleared.
    /// </summary>
    private bool disposed = false;
    #endregion

    private int countedStripeLEDCodeDialogs = 0;

    public int CountedStripeLEDCodeDialogs => countedStripeLEDCodeDialogs;

    /// <summary>
    /// true adds one and false subtracts one. There is no lower bound, so a false without a
    /// matching true drives the count below zero.
    /// </summary>
    public void StripeLEDCodeDialogsToggler(bool aValue)
    {
        countedStripeLEDCodeDialogs += (aValue) ? 1 : -1;
    }

    public bool UpdateJobBeforeLoad = false;
    public bool KeepControllerAlive = false;

    /// <summary>
    /// Null until InitAfterLoad runs, either directly or through a job load.
    /// </summary>
    public bool[] UseWhiteBalanceShadowBuffer;
    public bool PCShutdownAllowed;
    public bool GotoOSOnExit;
    /// <summary>The capture mode (a CaptureState value; 0: normal inspection).</summary>
    public int CaptureOnly;
    /// <summary>The program is closed through its exit button (not by Windows).</summary>
    public bool ExitFromButton;
    /// <summary>1: the live view shows one repeat a second.</summary>
    public int NumberOfRepeatsToShowInLiveView = 1;
    public bool DebugFillLiveImageWithColor;
    public bool CameraAcquisitionEnabled;
    public byte I2C_IO;
    public byte I2C_IO_sent;
    public bool ShowCameraTemperature = false;
    public bool AllBuffersLocked = false;
}
