/*
 * Declares the camera thread states and the contract of a controller exposing a master and a
 * traversing camera. Through it callers query initialization and readiness, set up stripe AOIs,
 * mirroring, frame rate, triggering and LED parameters, compute colour correction for stripe
 * cameras, and switch stripe and traversing cameras between states synchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Native;
using Brilato.Core;
using Brilato.Core.FpgaInterface;
using Brilato.Core.ImageProcessing;
using JalbeNix.Vision;
using JalbeNix.Vision.Contracts;
using JalbeNix.Vision.Settings;
using TubeContracts.Enums;

namespace TubeHardware {
  /// <summary>
  /// Pulse and Exception sit beside NotYetStarted, Paused, Running and Stopped; both state-change
  /// methods of the interface take one of these as their target.
  /// </summary>
  public enum uEyeThreadState {
    NotYetStarted,
    Paused,
    Running,
    Stopped,
    Pulse,
    Exception
  }

  public interface IuEyeThreadClass {
    bool CameraInitializedOK { get; }
    List<AoiCalculator> AoiCalculators { get; }
    bool IsSCRunning { get; }


    InqEye MasterCamera { get; }

    InqEye TraversingCamera { get; }

    ParameterInfo<Double> DigitalGainInfo { get; }
    bool CameraThreadReady { get; }

    void SetLedsParams(bool aLocateLedsLive, bool aLocateLedsInCalibrationMode = false);
    void InitializeIlluminationOnFpga();
    void SetExternalTriggerEnabledState(bool isEnabled);

    void CalculateColorCorrForStripeCameras(bool[] aUseWhiteBalanceShadowBuffer, ExclusiveNativeBuffer[] aWhiteBalanceBuffer,
      ExclusiveNativeBuffer[] aWhiteBalanceShadowBuffer, int aBlueAverage,
      int aGreenAverage, int aRedAverage, bool aMirrorUpDown,
      bool aLeftRight, bool aBackingBarIsAngled, bool aGenerateDebugImages);

    /// <summary>
    /// noWait defaults to false, so callers that omit it get the default wait behaviour; the
    /// traversing-camera variant offers no such option.
    /// </summary>
    void ChangeStripeCameraStateSync(uEyeThreadState desiredState, bool noWait = false);

    void ChangeTraversingCameraStateSync(uEyeThreadState desiredState);
    
    /// <summary>
    /// Sensor height, stripe width, stripe height and offsets arrive as Int32 values together with
    /// a global offset and an array of per-entry offsets; the result is an int.
    /// </summary>
    int InitStripeAOIs(
      Boolean aLeftRightMirror,
      Boolean aUpDownMirror,
      Int32 GD_Production_CameraSensorHeightOfStripeCameras,
      Int32 GD_Production_StripeWidthPerCamera,
      Int32 GD_Production_CameraStripeHeight_lines,
      Int32 aGlobalStripeOffset,
      Int32[] aStripeOffsets,
      Int32 correctionOffset,
      Int32 correctionExpansion);

    void SetLeftRightMirrorForStripeCameras(Boolean activate);

    void SetLeftRightMirrorForTraversingCameras(Boolean activate);

    void SetFrameRateForStripeCameras(Double fps);
    bool IsGrayScaleMode { get; }

    void SetUpDownMirrorForStripeCameras(Boolean activate);

    void SetUpDownMirrorForTraversingCameras(Boolean activate);

    bool SetThreadPriority(ThreadPriority prio);
  }
}
