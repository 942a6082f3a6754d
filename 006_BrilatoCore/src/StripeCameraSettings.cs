using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using NLog;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;
using JalbeNix.Vision.Contracts;
using TubeContracts.Configuration;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using Brilato.Core.SystemSettings;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core {
  /// <summary>
  /// Stripe Camera Settings
  /// </summary>
  [StoreIn(StoreIn.File)]
  public class StripeCameraSettings : IInitializableSettings, ISettings, INotifyPropertyChanged, IAoiSettings, IStripeCameraSettings, ICloneable {
    private static Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Ready only once all three dependencies resolved; the field initializers may leave any of
    /// them null when the registry was not yet filled at construction.
    /// </summary>
    public bool Initialized { get => m_HardwareSettings != null && m_WebViewingSettings != null && m_SerialNumberService != null; }

    /// <summary>
    /// Safe to call repeatedly: returns early when already initialized, and subscribes to change
    /// events only once the dependencies resolve, so handlers are never attached twice.
    /// </summary>
    public void Initialize() {
      if (Initialized) {
        return;
      }
      m_HardwareSettings = Settings[SettingsType.Hardware] as HardwareSettings;
      m_WebViewingSettings = Settings[SettingsType.WebViewing] as IWebViewingSettings;
      m_SerialNumberService = ServiceExtensions.Services[ServiceType.SerialNumber] as ISerialNumberService;

      // Size and sequence are derived only after all dependencies exist, since both read hardware
      // and viewing settings.
      if (Initialized) {
        UpdateSize();
        m_HardwareSettings.PropertyChanged += OnHardwareSettingsChanged;
        m_WebViewingSettings.PropertyChanged += OnWebViewingSettingsChanged;
        UpdateCameraIDSequenceForCopyStripe();
      }
    }

    /// <summary>
    /// On a failed read the size stays Size.Empty, so both sensor dimensions become 0 rather than
    /// keeping the field defaults.
    /// </summary>
    private void UpdateSize() {
      var read = Size.Empty;
      if (CommandLineParser.UseSimArg.UseSimulation) {
        // Simulation uses a fixed serial number instead of the configured cameras.
        read = m_SerialNumberService.GetSensorDimensions("SC00000001");
      } else {
        try {
          // Only the first camera's serial is queried; all stripe cameras are assumed to share one
          // sensor size. An empty serial list throws here and is logged like any read failure.
          read = m_SerialNumberService.GetSensorDimensions(m_HardwareSettings.CameraSerialNumbers[0]);
        } catch (Exception e) {
          log.Warn(e, "Couldn't read sensor dimensions.");
        }
      }
      StripeCameraSensorHeightPX = read.Height;
      StripeCameraSensorWidthPX = read.Width;
    }

    /// <summary>
    /// Total width across all expected cameras, e.g. 4 cameras of 3856 px give 15424 px.
    /// </summary>
    public int StripeCameraSensorWidthSumPX {
      get => m_HardwareSettings.NumberOfStripeCamerasExpected * StripeCameraSensorWidthPX;
    }

    private int m_StripeCameraSensorHeightPX = 2764;
    private int m_StripeCameraSensorWidthPX = 3856;

    /// <summary>
    /// Holds the camera sensor height
    /// </summary>
    [XmlIgnore]
    public int StripeCameraSensorHeightPX {
      get => m_StripeCameraSensorHeightPX;
      private set {
        if (value != m_StripeCameraSensorHeightPX) {
          m_StripeCameraSensorHeightPX = value;
          NotifyPropertyChanged();
        }
      }
    }
    /// <summary>
    /// Holds the camera sensor width
    /// </summary>
    [XmlIgnore]
    public int StripeCameraSensorWidthPX {
      get => m_StripeCameraSensorWidthPX;
      private set {
        if (value != m_StripeCameraSensorWidthPX) {
          m_StripeCameraSensorWidthPX = value;
          NotifyPropertyChanged();
          // The summed width depends on this value, so its binding must refresh too.
          NotifyPropertyChanged(nameof(StripeCameraSensorWidthSumPX));
        }
      }
    }

    /// <summary>
    /// Camera H-Horizontal AOI shift
    /// </summary>
    private int m_CameraHShift = 8;

    [Description("Only required for older versions of the IDS camera driver.")]
    public int CameraHShift {
      get => m_CameraHShift;
      set {
        if (value != m_CameraHShift) {
          m_CameraHShift = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Holds the number of pixel above the stripe the area od interest should START
    /// </summary>
    private int m_AoiStartOffset = 2;

    [Description("Determines how many lines above the top of the visible camera stripe, the camera AOI should start.")]
    public int AoiStartOffset {
      get => m_AoiStartOffset;
      set {
        if (value != m_AoiStartOffset) {
          m_AoiStartOffset = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Holds the number of additional lines, above and below the visible stripe, that should be included in the camera AOI.
    /// </summary>
    private int m_AoiExpansionSize = 2;

    [Description("Determines the sum of extra lines above and beneath the visible camera stripe, that should be acquired from the stripe cameras.")]
    public int AoiExpansionSize {
      get => m_AoiExpansionSize;
      set {
        if (value != m_AoiExpansionSize) {
          m_AoiExpansionSize = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Camera V-Vertical AOI shift
    /// </summary>
    private int m_CameraVShift = 6;
    [Description("Only required for older versions of the IDS camera driver.")]
    public int CameraVShift {
      get => m_CameraVShift;
      set {
        if (value != m_CameraVShift) {
          m_CameraVShift = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Unlock all camera buffers on API_NO_DESTMEM errors from the camera driver
    /// </summary>
    private bool m_UnlockAllBuffersOnAPINoDestMem = false;
    [Description("If enabled, all camera buffers will be unlocked after an API_NO_DESTMEM error from the IDS camera driver.")]
    public bool UnlockAllBuffersOnAPINoDestMem {
      get => m_UnlockAllBuffersOnAPINoDestMem;
      set {
        if (value != m_UnlockAllBuffersOnAPINoDestMem) {
          m_UnlockAllBuffersOnAPINoDestMem = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// The camera needs to capture one line more than actually needed, otherwise there will be horizontal artifacts between the stripes
    /// </summary>
    private int m_HiddenCameraAoiExtensionBottom = 1;

    [Description("The IDS camera needs to capture one line more than actually needed, otherwise there will be horizontal artifacts between the stripes. If the image is mirrored vertically by the camera, this extra line must be above the desired AOI, so it is at the bottom of the mirrored image.")]
    public int HiddenCameraAoiExtensionBottom {
      get => m_HiddenCameraAoiExtensionBottom;
      set {
        if (value != m_HiddenCameraAoiExtensionBottom) {
          m_HiddenCameraAoiExtensionBottom = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Pause/Resume Cameras after the first timeout to prevent spuriously false machine stop events.
    /// </summary>
    private bool m_PauseResumeCameraAfterTimeout = false;

    [Description("Pause/Resume MV Cameras after first timeout to prevent false machine stop events")]
    public bool PauseResumeCameraAfterTimeout {
      get => m_PauseResumeCameraAfterTimeout;
      set {
        if (value != m_PauseResumeCameraAfterTimeout) {
          m_PauseResumeCameraAfterTimeout = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Timeout for reconnecting to  disconnected camera
    /// </summary>
    private int m_ReconnectTimeout_ms = 20000;

    [Description("Sometimes IDS cameras got disconnected (CAPTURE SRTATUS 180) - wait some time camera get connected again.")]
    public int ReconnectTimeout_ms {
      get => m_ReconnectTimeout_ms;
      set {
        if (value != m_ReconnectTimeout_ms) {
          m_ReconnectTimeout_ms = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Timeout for stripecamera master
    /// </summary>
    private int m_WaitForNextImageMasterCameraTimeout_ms = 1000;

    [Description("The timeout for the stripe camera master. 1000 ms by default.")]
    public int WaitForNextImageMasterCameraTimeout_ms {
      get => m_WaitForNextImageMasterCameraTimeout_ms;
      set {
        if (value != m_WaitForNextImageMasterCameraTimeout_ms) {
          m_WaitForNextImageMasterCameraTimeout_ms = value;
          NotifyPropertyChanged();
        }
      }
    }


    /// <summary>
    /// Determines if a fast pure-debayering algorithm, like the one from AForge, or a slightly slower but better quality algorithm, used
    /// by our other cameras, is used. Both methods deliver nearly the same results. 
    /// </summary>
    private bool m_UseDirectDebayering = false;
    [Description("If enabled, the fastest debayering mode is used.")]
    public bool UseDirectDebayering {
      get => m_UseDirectDebayering;
      set {
        if (value != m_UseDirectDebayering) {
          m_UseDirectDebayering = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Gets or sets the additional offsets to be applied in additional virtual pixel lines prepended to
    /// the inspection lines by the ZoneProcesingTask, for each camera. The per-camera values
    /// are then stored as alignment update in the AlignmentData.
    /// </summary>
    [Description("Gets or sets, for each camera, the number of lines by which its AOI should be shifted from the center."),
     Obsolete("Moved to ScanModeInspectionSettings"), DefaultValue(null)]
    public int[] StripeOffsets { get; set; }

    /// <summary>
    /// Gets or sets the LeftPaddings to fit on the reference image for face 0.
    /// </summary>
    [Obsolete("Moved to ScanModeInspectionSettings"), DefaultValue(null)]
    public int[] LeftPaddings { get; set; }


    /// <summary>
    /// Holds a sequence of camera IDs used by recordset producers when filling rollmaps that are shown in the GUi.
    /// <para> 
    /// By default, these rollmaps contain a horizontal mirrored order of the stripe cameras. This is
    /// to correct the error of the server sending the stripe-viewing-parts in the wrong order.
    /// </para>
    /// <para>
    /// This sequence can, however, also determined by the GUI (i.e. the user), if the GUI itself mirrors
    /// the order of the stripes.
    /// </para>
    /// </summary>
    [XmlIgnore]
    public int[] CameraIDSequenceForCopyStripe {
      get => m_CameraIDSequenceForCopyStripe;
      private set {
        // Null is ignored, and an equal sequence raises no change notification; ArraysDifferent
        // runs only when both arrays exist with equal length.
        if (value != null && (m_CameraIDSequenceForCopyStripe == null ||
          value.Length != m_CameraIDSequenceForCopyStripe.Length || ArraysDifferent())) {
          m_CameraIDSequenceForCopyStripe = value;
          NotifyPropertyChanged();
        }

        bool ArraysDifferent() {
          for (int i = 0; i < value.Length; i++) {
            if (value[i] != m_CameraIDSequenceForCopyStripe[i]) {
              return true;
            }
          }

          return false;
        }
      }
    }

    /// <summary>
    /// An empty handler means the event is never null, so NotifyPropertyChanged needs no null
    /// check.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = (s, e) => { };
    /// <summary>
    /// Starts empty rather than null, so readers get an array before Initialize runs.
    /// </summary>
    int[] m_CameraIDSequenceForCopyStripe = Array.Empty<int>();
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "") {
      PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Resolved at construction; Initialize retries any that came back null.
    /// </summary>
    private HardwareSettings m_HardwareSettings = Settings[SettingsType.Hardware] as HardwareSettings;
    private IWebViewingSettings m_WebViewingSettings = Settings[SettingsType.WebViewing] as IWebViewingSettings;
    private ISerialNumberService m_SerialNumberService = ServiceExtensions.Services[ServiceType.SerialNumber] as ISerialNumberService;
    void OnHardwareSettingsChanged(object sender, PropertyChangedEventArgs e) {
      switch (e.PropertyName) {
        case nameof(HardwareSettings.CameraSerialNumbers):
          // A new first serial may mean another sensor, and the camera list changed, so both
          // derived values are rebuilt.
          UpdateSize();
          UpdateCameraIDSequenceForCopyStripe();
          break;
        case nameof(HardwareSettings.NumberOfStripeCamerasExpected):
          NotifyPropertyChanged(nameof(StripeCameraSensorWidthSumPX));
          UpdateCameraIDSequenceForCopyStripe();
          break;
      }
    }
    void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName == nameof(IWebViewingSettings.MirrorLeftRight)) {
        UpdateCameraIDSequenceForCopyStripe();
      }
    }
    private void UpdateCameraIDSequenceForCopyStripe() {
      // Camera IDs 0..n-1 in order, reversed when the view is mirrored, e.g. 3 cameras mirrored
      // give {2,1,0}.
      var sequence = Enumerable.Range(0, m_HardwareSettings.NumberOfStripeCamerasExpected);
      if (m_WebViewingSettings.MirrorLeftRight) {
        sequence = sequence.Reverse();
      }
      CameraIDSequenceForCopyStripe = sequence.ToArray();
    }

    #region Clone
    /// <summary>
    /// Plain property bag implementing the same interfaces, so a clone carries no event
    /// subscriptions or service references.
    /// </summary>
    private class StripeCameraSettingsClone : BaseSettingsClone, IAoiSettings, IStripeCameraSettings {
      public int AlignedStripeWidthTotalNumberOfUsedPixels { get; set; }
      public int AoiExpansionSize { get; set; }
      public int AoiStartOffset { get; set; }
      public int CameraHShift { get; set; }
      public int[] CameraIDSequenceForCopyStripe { get; set; }
      public int CameraVShift { get; set; }
      public int ColorSaturationU { get; set; }
      public int ColorSaturationV { get; set; }
      public int HiddenCameraAoiExtensionBottom { get; set; }
      public int LeftOffsetInReferenceImage { get; set; }
      public int NumberOfStripeBuffers { get; set; }
      public int ReconnectTimeout_ms { get; set; }
      public int StripeCameraSensorHeightPX { get; set; }
      public int StripeCameraSensorWidthPX { get; set; }
      public int StripeCameraSensorWidthSumPX { get; set; }
      public int[] StripeOffsets { get; set; }
      public bool UnlockAllBuffersOnAPINoDestMem { get; set; }
      public bool UseWhiteBalance { get; set; }
      public int WaitForNextImageMasterCameraTimeout_ms { get; set; }
      public int WhiteBalBlueAverage { get; set; }
      public int WhiteBalGreenAverage { get; set; }
      public int WhiteBalRedAverage { get; set; }
      public int StartOffset { get; set; }
      public int ExpansionSize { get; set; }
      public bool UseDirectDebayering { get; set; }
      public bool PauseResumeCameraAfterTimeout { get; set; }
    }
    /// <summary>
    /// Returns a deep copy of this object
    /// </summary>
    public object Clone() {
      var clone = new StripeCameraSettingsClone();
      // Copying is done by FillClone; which members are copied and how deeply follows from it.
      ISettingsExtensions.FillClone(clone, this);
      return clone;
    }
    #endregion

    #region Color-, Contrast options
    /// <summary>
    /// Stripe camera white balance switch
    /// </summary>
    private bool m_UseWhiteBalance = true;

    /// <summary>
    /// Stripe camera white balance switch
    /// </summary>
    [Description("If set to \'true\', white balance is enabled.")]
    [StoreAsUser]
    public bool UseWhiteBalance {
      get => m_UseWhiteBalance;
      set {
        if (value != m_UseWhiteBalance) {
          m_UseWhiteBalance = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Stripe camera color saturation U
    /// </summary>
    private int m_ColorSaturationU = 100;

    /// <summary>
    /// Stripe camera color saturation U
    /// </summary>
    [Description("Color saturation U [0..200]")]
    [StoreAsUser]
    public int ColorSaturationU {
      get => m_ColorSaturationU;
      set {
        // Clamped to 0..200; out-of-range input is stored as the nearest bound.
        value = AuxMath.LimitValue(value, 0, 200);
        if (value != m_ColorSaturationU) {
          m_ColorSaturationU = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Stripe camera color saturation V
    /// </summary>
    private int m_ColorSaturationV = 130;

    /// <summary>
    /// Stripe camera color saturation V
    /// </summary>
    [Description("Color saturation U [0..200]")]
    [StoreAsUser]
    public int ColorSaturationV {
      get => m_ColorSaturationV;
      set {
        if (value != m_ColorSaturationV) {
          m_ColorSaturationV = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Stripe camera white balance average-red
    /// </summary>
    private int m_WhiteBalRedAverage = 240;

    /// <summary>
    /// Stripe camera white balance average-red
    /// </summary>
    [Description("The average factor used for white balance calculation of the red channel.")]
    [StoreAsUser]
    public int WhiteBalRedAverage {
      get => m_WhiteBalRedAverage;
      set {
        if (value != m_WhiteBalRedAverage) {
          m_WhiteBalRedAverage = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Stripe camera white balance average-green
    /// </summary>
    private int m_WhiteBalGreenAverage = 240;

    /// <summary>
    /// Stripe camera white balance average-green
    /// </summary>
    [Description("The average factor used for white balance calculation of the green channel.")]
    [StoreAsUser]
    public int WhiteBalGreenAverage {
      get => m_WhiteBalGreenAverage;
      set {
        if (value != m_WhiteBalGreenAverage) {
          m_WhiteBalGreenAverage = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Stripe camera white balance average-blue
    /// </summary>
    private int m_WhiteBalBlueAverage = 240;

    /// <summary>
    /// Stripe camera white balance average-blue
    /// </summary>
    [Description("The average factor used for white balance calculation of the blue channel.")]
    [StoreAsUser]
    public int WhiteBalBlueAverage {
      get => m_WhiteBalBlueAverage;
      set {
        if (value != m_WhiteBalBlueAverage) {
          m_WhiteBalBlueAverage = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Determines the resolution of the white balance calculation algorithm
    /// </summary>
    private int m_WhiteBalanceShiftDivider = 7;

    /// <summary>
    /// Determines the resolution of the white balance calculation algorithm
    /// </summary>
    [Description("Used to modify the white balance resolution multiplier (128 by default). " +
      "Range is [1..7]. Default value is '7'. For every decrement of 7, the multiplier will " +
      "be decreased by a multiple of 2, i.e. if the WhiteBalanceShiftDivider is set to '6'" +
      ", the multiplier is changed to '64', if set to '5' the multiplier is set to '32'," +
      " and so on....")]
    public int WhiteBalanceShiftDivider {
      get => m_WhiteBalanceShiftDivider;
      set {
        // Clamped to 1..7; per the description each step below 7 halves the multiplier, e.g. 6
        // gives 64, 5 gives 32.
        var limitedValue = Math.Min(7, Math.Max(1, value));

        if (limitedValue != m_WhiteBalanceShiftDivider) {
          m_WhiteBalanceShiftDivider = limitedValue;
          NotifyPropertyChanged();
        }
      }
    }
    [Obsolete("Moved to ScanModeInspectionSettings"), DefaultValue(null)]
    public bool? MinimizeStripeWidth { get; set; }
    [Obsolete("Moved to ScanModeInspectionSettings"), DefaultValue(null)]
    public int[] StripeWidthNumberOfUsedPixels { get; set; }
    #endregion

    public IEnumerable<SettingsType> Types {
      get { yield return SettingsType.StripeCamera; }
    }

    /// <summary>
    /// Explicit implementations expose the AOI values under the interface's shorter names.
    /// </summary>
    int IAoiSettings.StartOffset => AoiStartOffset;
    int IAoiSettings.ExpansionSize => AoiExpansionSize;

    /// <summary>
    /// The number of camera buffers used for each stripe camera.
    /// </summary>
    private int m_NumberOfStripeBuffers = 1024;
    [Description("The number of camera buffers used for each stripe camera.")]
    public int NumberOfStripeBuffers {
      get => m_NumberOfStripeBuffers;
      set {
        if (value != m_NumberOfStripeBuffers) {
          m_NumberOfStripeBuffers = value;
          NotifyPropertyChanged();
        }
      }
    }
  }
}
