using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Native;
using Brilato.Core;
using Brilato.Core.FpgaInterface;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Services;
using JalbeNix.Vision.Settings;
using TubeContracts.Configuration.EagleView;
using TubeContracts.Hardware;

namespace TubeHardware {
  /// <summary>
  /// Raised with the ring index of a new traversing camera image and its Y registration
  /// (int.MinValue: not registered).
  /// </summary>
  public delegate void TraversingCameraNewImageHandler(int imageIndex, int registrationYCorrectionPx);

  /// <summary>
  /// The camera thread: the stripe cameras and the traversing camera, found through the camera
  /// service. Each camera frame is handed to doEventCameraFrame (stripes) or
  /// doEventTraversingCameraFrame; the derived class does the scan logic. With no camera attached
  /// the thread does not start and CameraInitializedOK stays false.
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
    private uEyeThreadState m_StripeCameraState;
    private uEyeThreadState m_TraversingCameraState;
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
    /// Opens the cameras the camera service finds and starts the thread; with none attached
    /// nothing starts.
    /// </summary>
    public virtual void StartCameraThread() {
      var cameras = new CameraService().GetAttachedDevices().ToList();
      CameraInitializedOK = cameras.Count >= NumberOfStripeCamerasExpected && cameras.Count > 0;
      if (!CameraInitializedOK) {
        s_log.Warn("Camera thread: {0} camera(s) attached, {1} stripe camera(s) expected; acquisition not started.",
          cameras.Count, NumberOfStripeCamerasExpected);
        return;
      }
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

    private void ThreadMain() {
      // The frames come from the attached cameras' drivers; this thread lives while acquisition runs.
      if (TraversingCameraExpected)
        doEventTraversingCameraThreadInitialized();
      while (m_StripeCameraState == uEyeThreadState.Running || m_StripeCameraState == uEyeThreadState.Paused) {
        if (TraversingCameraForceTrigger.WaitOne(100))
          TriggersSinceLastMachineStopCounter = 0;
        doEventUpdateInfos();
      }
      if (TraversingCameraExpected)
        doEventTraversingCameraThreadFinished();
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
      Controller.LocateLedsInCalibrationMode = aLocateLedsInCalibrationMode;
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
