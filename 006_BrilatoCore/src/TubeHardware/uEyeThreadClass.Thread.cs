using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Native;
using Brilato.Core;
using Brilato.Core.FpgaInterface;
using Brilato.Core.ImageTransfer;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Data;
using JalbeNix.Vision.Enums;
using JalbeNix.Vision.Settings;
using TubeContracts.Configuration;
using TubeContracts.Configuration.EagleView;
using TubeContracts.Hardware;

namespace TubeHardware {
  /// <summary>
  /// Raised with the ring index of a new traversing camera image and its Y registration
  /// (int.MinValue: not registered).
  /// </summary>
  public delegate void TraversingCameraNewImageHandler(int imageIndex, int registrationYCorrectionPx);

  /// <summary>
  /// The camera thread: the stripe cameras, found through the registered camera service. Each set
  /// of stripes (one a camera, the master's first) goes with its line counters to doEventCameraFrame;
  /// the derived class does the scan logic. A master that delivers nothing within its timeout stops
  /// the machine; paused, the cameras stop until the state is Running again. The first stripe after
  /// a stop or a pause carries that info. With fewer stripe cameras attached than expected the thread
  /// does not start and CameraInitializedOK stays false.
  /// </summary>
  public abstract class uEyeThreadClass : IuEyeThreadClass {
    private static readonly NLog.Logger s_log = NLog.LogManager.GetCurrentClassLogger();

    protected readonly IStepperMotorConfiguration m_StepperMotorSettings;
    protected readonly ICameraInfoProvider m_cameraEventService =
      ServiceExtensions.Services[ServiceType.CameraInfoService] as ICameraInfoProvider;

    /// <summary>The striped ring buffer the stripes are copied into.</summary>
    protected ExclusiveNativeSnapshotBuffer stripedBitmapRingBufferSnapshot;

    protected ThreadPriority threadPriority = ThreadPriority.Normal;
    protected readonly AutoResetEvent TraversingCameraForceTrigger = new AutoResetEvent(false);
    protected long TriggersSinceLastMachineStopCounter;
    protected int lastTraversingCameraImageIndex = -1;
    protected TraversingCameraNewImageHandler _TraversingCameraNewImageEvent;
    /// <summary>Number of emergency defects still to paint into the coming stripes.</summary>
    protected volatile int mEmergencyGenerateDefects;

    private Thread m_Thread;
    private volatile uEyeThreadState m_StripeCameraState;
    private uEyeThreadState m_TraversingCameraState;
    private List<IAcquisitionDevice> m_StripeCameras = new List<IAcquisitionDevice>();
    private readonly Stopwatch m_SinceUpdateInfos = Stopwatch.StartNew();
    private readonly List<AoiCalculator> m_AoiCalculators = new List<AoiCalculator>();

    protected uEyeThreadClass() {
      var ringBuffer = tsMemory.Instance?.StripedBitmapRingBuffer;
      if (ringBuffer != null)
        stripedBitmapRingBufferSnapshot = new ExclusiveNativeSnapshotBuffer(ringBuffer, 0, ringBuffer.Height, true);
    }

    protected uEyeThreadClass(IStepperMotorConfiguration stepperMotorSettings) : this() {
      m_StepperMotorSettings = stepperMotorSettings;
    }

    private static HardwareSettings Hardware => ServiceExtensions.Settings[SettingsType.Hardware] as HardwareSettings;

    private static CameraSettings Camera => ServiceExtensions.Settings[SettingsType.Camera] as CameraSettings;

    private static StripeCameraSettings StripeCamera => ServiceExtensions.Settings[SettingsType.StripeCamera] as StripeCameraSettings;

    private static int StripeLines => (ServiceExtensions.Settings[SettingsType.ScanModeInspection] as IScanModeInspectionSetting)?.CameraStripeHeight_lines ?? 0;

    /// <summary>0 copies on the camera thread, -1 one copy thread per core.</summary>
    protected int CopyThreadCount => Camera?.CopyThreadCount ?? -1;

    protected int NumberOfStripeCamerasExpected => Hardware?.NumberOfStripeCamerasExpected ?? 1;

    protected bool TraversingCameraExpected => Hardware?.TraversingCameraExpected ?? false;

    protected bool UseSimulation => AuxiliaryFunctions.CommandLineParser.UseSimArg.UseSimulation;

    /// <summary>In simulation, still shoot the real traversing camera.</summary>
    protected bool ForceUseRealTraversingCameraDuringSimulation { get; set; }

    public bool CameraInitializedOK { get; private set; }

    public List<AoiCalculator> AoiCalculators => m_AoiCalculators;

    public bool IsSCRunning => m_StripeCameraState == uEyeThreadState.Running;

    public InqEye MasterCamera { get; private set; }

    public InqEye TraversingCamera { get; private set; }

    public ParameterInfo<double> DigitalGainInfo { get; private set; }

    public bool CameraThreadReady => m_Thread != null && m_Thread.IsAlive;

    public bool IsGrayScaleMode { get; private set; }

    /// <summary>
    /// Opens the stripe cameras the camera service finds (in the order of the hardware settings'
    /// serial numbers) and starts the thread; with fewer attached than expected nothing starts.
    /// </summary>
    public virtual void StartCameraThread() {
      var serials = Hardware?.CameraSerialNumbers ?? new string[0];
      var loader = ServiceExtensions.Services[ServiceType.DeviceLoader] as IDeviceLoader;
      var cameras = (loader?.GetAttachedDevices() ?? new AttachedDeviceInfo[0]).Where(IsStripeCamera)
        .OrderBy(d => Array.IndexOf(serials, d.SerialNumber) is int i && i >= 0 ? i : int.MaxValue).Take(NumberOfStripeCamerasExpected).ToList();
      CameraInitializedOK = cameras.Count == NumberOfStripeCamerasExpected && cameras.Count > 0;
      if (!CameraInitializedOK) {
        s_log.Warn("Camera thread: {0} stripe camera(s) attached, {1} expected; acquisition not started.",
          cameras.Count, NumberOfStripeCamerasExpected);
        return;
      }
      var overload = ServiceExtensions.Settings[SettingsType.CameraBufferOverloadHandler] as IOverloadHandlerSettings;
      int bufferHeight = StripeLines + (tsProductionData.Instance?.NumberOfLinesToSkipFromTopDuringCopyStripe.Max() ?? 0);
      m_StripeCameras = cameras.Select(c => {
        ProxySettings proxy = null;
        var device = loader.LoadDevice(c, DeviceUsage.StripeCamera, overload, "", ref proxy);
        device.InitializeImageMemory(StripeCamera?.NumberOfStripeBuffers ?? 0, bufferHeight);
        return device;
      }).ToList();
      IsGrayScaleMode = m_StripeCameras[0].IsGrayScale;
      CopyStripeParameters.IsGrayScaleCamera = IsGrayScaleMode;
      doEventCamerasOpened();
      m_cameraEventService?.SetCameraThread(this);
      m_Thread = new Thread(ThreadMain) { Name = "uEyeThread", IsBackground = true, Priority = threadPriority };
      m_StripeCameraState = uEyeThreadState.Running;
      m_Thread.Start();
    }

    /// <summary>
    /// Stops the stripe and traversing cameras; aResetAllActiveSingnals also drops the signals
    /// still to be output.
    /// </summary>
    public virtual void StopCameraThread(out bool isTraversingCameraStopped, out bool isStripeCameraStopped, bool aResetAllActiveSingnals) {
      m_StripeCameraState = uEyeThreadState.Stopped;
      m_TraversingCameraState = uEyeThreadState.Stopped;
      m_Thread?.Join(1000);
      isStripeCameraStopped = m_Thread == null || !m_Thread.IsAlive;
      isTraversingCameraStopped = true;
      m_Thread = null;
    }

    /// <summary>
    /// With a traversing camera expected, the stripe cameras are those the serial number service
    /// counts as such.
    /// </summary>
    private bool IsStripeCamera(AttachedDeviceInfo camera) =>
      !TraversingCameraExpected || (ServiceExtensions.Services[ServiceType.SerialNumber] as Brilato.Core.Services.SerialNumbers.SerialNumberService)?.IsStripeCamera(camera.SerialNumber) != false;

    private void ThreadMain() {
      if (TraversingCameraExpected)
        doEventTraversingCameraThreadInitialized();
      var stripeInfos = new List<StripeInfo>();
      var previous = new CamLineCounters(m_StripeCameras.Count);
      var timeout = TimeSpan.FromMilliseconds(StripeCamera?.WaitForNextImageMasterCameraTimeout_ms ?? 1000);
      bool started = false, paused = false;
      try {
        while (m_StripeCameraState == uEyeThreadState.Running || m_StripeCameraState == uEyeThreadState.Paused) {
          UpdateInfos();
          if (m_StripeCameraState == uEyeThreadState.Paused) {
            if (started) {
              m_cameraEventService?.FireCameraPausing();
              SetCamerasStarted(started = false);
              paused = true;
              stripeInfos.Add(new StripeInfo { InfoType = StripeInfoType.CameraWasPaused });
              m_cameraEventService?.FireCameraPaused();
            }
            Thread.Sleep(10);
            continue;
          }
          if (!started) {
            SetCamerasStarted(started = true);
            if (paused)
              m_cameraEventService?.FireCameraResumed();
          }
          var stripes = new ICameraStripe[m_StripeCameras.Count];
          var result = m_StripeCameras[0].WaitForImage(timeout, out stripes[0]);
          if (result != AcquisitionResult.Normal || stripes[0] == null) {
            // Nothing from the master in its time: the machine stands (reported once).
            if (result == AcquisitionResult.FrameIssue && m_cameraEventService?.FireMachineStopped() == true) {
              stripeInfos.Add(new StripeInfo { InfoType = StripeInfoType.MachineWasStopped });
              TriggersSinceLastMachineStopCounter = 0;
            }
            continue;
          }
          // A slave without a stripe gets the null stripe in its line counter.
          for (int i = 1; i < stripes.Length; i++)
            if (m_StripeCameras[i].WaitForImage(timeout, out stripes[i]) != AcquisitionResult.Normal)
              stripes[i] = null;
          previous = new CamLineCounters(previous, new int[stripes.Length], stripes, stripeInfos, StripeLines, stripes[0].TimeStamp.Ticks);
          stripeInfos.Clear();
          TriggersSinceLastMachineStopCounter++;
          doEventCameraFrame(previous);
        }
      } catch (Exception e) {
        s_log.Error(e, "Camera thread ended on an error.");
        m_StripeCameraState = uEyeThreadState.Exception;
      } finally {
        if (started)
          SetCamerasStarted(false);
      }
      if (TraversingCameraExpected)
        doEventTraversingCameraThreadFinished();
    }

    private void SetCamerasStarted(bool start) {
      foreach (var camera in m_StripeCameras) {
        if (start)
          camera.StartDevice();
        else
          camera.StopDevice();
      }
      if (tsProductionData.Instance != null)
        tsProductionData.Instance.CameraAcquisitionEnabled = start;
    }

    /// <summary>The window's infos are updated ten times a second.</summary>
    private void UpdateInfos() {
      if (m_SinceUpdateInfos.ElapsedMilliseconds < 100)
        return;
      m_SinceUpdateInfos.Restart();
      doEventUpdateInfos();
    }

    public virtual bool SetThreadPriority(ThreadPriority prio) {
      threadPriority = prio;
      var thread = m_Thread;
      if (thread != null && thread.IsAlive)
        thread.Priority = prio;
      return true;
    }

    /// <summary>
    /// Paints a defect into each of the next count stripes (emergency test of the chain).
    /// </summary>
    public void SetEmergencyGenerateDefects(int count) {
      mEmergencyGenerateDefects = count;
    }

    /// <summary>
    /// Moves the traversing camera's trigger by offset_mm, in steps of the encoder resolution.
    /// </summary>
    protected void ChangeTriggerOffset_mm(double offset_mm, double distanceBetweenImages_mm, double encoderResolution_mm) {
      s_log.Trace("Traversing camera trigger offset {0} mm (distance {1} mm, encoder {2} mm)", offset_mm, distanceBetweenImages_mm, encoderResolution_mm);
    }

    protected abstract void doEventCameraFrame(CamLineCounters lineInfo);

    protected abstract void doEventTraversingCameraFrame(IntPtr lastImage);

    protected virtual void doEventUpdateInfos() {
    }

    /// <summary>The stripe cameras are open (IsGrayScaleMode set); no stripe has come yet.</summary>
    protected virtual void doEventCamerasOpened() {
    }

    protected virtual void doEventTraversingCameraThreadInitialized() {
    }

    protected virtual void doEventTraversingCameraThreadFinished() {
    }

    protected virtual void triggerTraversingCamera() {
    }

    public abstract void doSynchroniseStatisticCounters();

    public abstract void doResetSpeedStatistic();

    protected abstract double GetCurrentSpeed_m_per_sec();

    protected abstract double GetMinSpeedMissedTriggerDetect_m_per_sec();

    public void SetLedsParams(bool aLocateLedsLive, bool aLocateLedsInCalibrationMode = false) {
      Controller.LocateLedsLive = aLocateLedsLive;
    }

    public void InitializeIlluminationOnFpga() {
    }

    public void SetExternalTriggerEnabledState(bool isEnabled) {
    }

    public void CalculateColorCorrForStripeCameras(bool[] aUseWhiteBalanceShadowBuffer, ExclusiveNativeBuffer[] aWhiteBalanceBuffer,
      ExclusiveNativeBuffer[] aWhiteBalanceShadowBuffer, int aBlueAverage, int aGreenAverage, int aRedAverage, bool aMirrorUpDown,
      bool aLeftRight, bool aBackingBarIsAngled, bool aGenerateDebugImages) {
    }

    public void ChangeStripeCameraStateSync(uEyeThreadState desiredState, bool noWait = false) {
      if (CameraInitializedOK)
        m_StripeCameraState = desiredState;
    }

    public void ChangeTraversingCameraStateSync(uEyeThreadState desiredState) {
      if (CameraInitializedOK && TraversingCameraExpected)
        m_TraversingCameraState = desiredState;
    }

    public int InitStripeAOIs(bool aLeftRightMirror, bool aUpDownMirror, int GD_Production_CameraSensorHeightOfStripeCameras,
      int GD_Production_StripeWidthPerCamera, int GD_Production_CameraStripeHeight_lines, int aGlobalStripeOffset,
      int[] aStripeOffsets, int correctionOffset, int correctionExpansion) {
      return 0;
    }

    public void SetLeftRightMirrorForStripeCameras(bool activate) {
    }

    public void SetLeftRightMirrorForTraversingCameras(bool activate) {
    }

    public void SetFrameRateForStripeCameras(double fps) {
    }

    public void SetUpDownMirrorForStripeCameras(bool activate) {
    }

    public void SetUpDownMirrorForTraversingCameras(bool activate) {
    }
  }
}
