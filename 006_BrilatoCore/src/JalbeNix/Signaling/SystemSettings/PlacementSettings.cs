/*
 * Keeps the placement and signalling settings of an inspection line: camera-to-target and
 * camera-to-defect distances, slow-down and stop values, and signal durations, with each setter
 * clamping its input and raising a change notification. Both camera distances live in dictionaries
 * keyed by rewind mode and web-viewing settings key. The public properties read and write the
 * entry for the current key and fall back to the mode's empty-key entry. Initialize must fetch the
 * peer settings and status service before those setters or the derived values work. AssignAs
 * copies another instance through the setters, then moves legacy single distances into the
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Linq;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using Brilato.Core.SystemSettings;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;
using TubeResources;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;


namespace JalbeNix.Signaling.SystemSettings
{
  using static JalbeNix.ServiceRegistry.ServiceExtensions;
  [StoreIn(StoreIn.core)]
  public class PlacementSettings : NotifyPropertyChanged, IPlacementSettings,IInitializableSettings
  {
    #region  *** Service ***

    /// <summary>
    /// Read once at construction from the settings registry; the result can be null if roll
    /// settings are not yet registered, so Initialize reads it again along with the other
    /// dependencies.
    /// </summary>
    IRollSettings m_RollSettings = Settings[SettingsType.RollSettings] as IRollSettings;
    bool m_UseBrakingCurve;
    int m_DefectRepeatAccumulation;
    int m_HoldBeforeStop_mm;
    int m_SlowDownDistance_mm;
    int m_StartSlowDownDistance_mm;
    bool m_PharmaAccelerateOnReverse;
    int m_StartReinspectionBeforeDefect_repeats;
    bool m_ClearSlowDownOnRisingFinalStop;
    IIOControlSettings m_IOControlSettings;
    IScanModeInspectionSetting m_ScanModeInspectionSettings;
    HardwareSettings m_HardwareSettings;
    IImageAcquisitionSettings m_ImageAcquisitionSettings;
    IInspectionSettings m_InspectionSettings;
    IWebViewingSettings m_WebViewingSettings;
    IStatusMessageService m_StatusMessageService;
    /// <summary>
    /// Distances in millimetres keyed by (rewind mode, web-viewing settings key). Entries under an
    /// empty key act as the per-mode default that the getters fall back to when the selected
    /// settings key has no entry of its own.
    /// </summary>
    public Dictionary<ValueTuple<RewindHandling, string>, int> CameraToTargets { get; set; } = new Dictionary<ValueTuple<RewindHandling, string>, int>();
    public Dictionary<ValueTuple<RewindHandling, string>, int> CameraToDefects { get; set; } = new Dictionary<ValueTuple<RewindHandling, string>, int>();

    public PlacementSettings()
    {
      // Seeds the empty-key default for every rewind mode so the fallback lookup through
      // DefaultKey finds an entry. These values are written directly and so skip the two-repeat
      // minimum that the setters apply.
      CameraToTargets[new ValueTuple<RewindHandling, string>(RewindHandling.Normal,string.Empty)] = 5000;
      CameraToTargets[new ValueTuple<RewindHandling, string>(RewindHandling.Reverse,string.Empty)] = -1000;
      CameraToTargets[new ValueTuple<RewindHandling, string>(RewindHandling.Pharma,string.Empty)] = 4000;
      CameraToDefects[new ValueTuple<RewindHandling, string>(RewindHandling.Normal, string.Empty)] = 1000;
      CameraToDefects[new ValueTuple<RewindHandling, string>(RewindHandling.Reverse,string.Empty)] = -1000;
      CameraToDefects[new ValueTuple<RewindHandling, string>(RewindHandling.Pharma,string.Empty)] = 1000;
    }
    /// <summary>
    /// Reports the single settings type this instance is registered under.
    /// </summary>
    public IEnumerable<SettingsType> Types => new[] { SettingsType.PlacementSettings };
    /// <summary>
    /// True only when every dependency fetched by Initialize has been found; the distance setters,
    /// Key and DefaultKey all branch on it.
    /// </summary>
    public bool Initialized => 
      m_RollSettings != null 
      && m_ScanModeInspectionSettings != null 
      && m_IOControlSettings != null 
      && m_HardwareSettings != null 
      && m_ImageAcquisitionSettings != null 
      && m_InspectionSettings != null
      && m_StatusMessageService != null
      && m_WebViewingSettings != null;
    /// <summary>
    /// Can be called repeatedly: while any dependency is still missing it looks all of them up
    /// again, and once all are present it returns at the first check. Because the subscriptions
    /// below happen only on the call that first completes the set, the two handlers are attached
    /// only once.
    /// </summary>
    public void Initialize()
    {
      if (Initialized)
      {
        return;
      }
      m_RollSettings = Settings[SettingsType.RollSettings] as IRollSettings;
      m_ScanModeInspectionSettings = Settings[SettingsType.ScanModeInspectionSetting] as IScanModeInspectionSetting;
      m_IOControlSettings = Settings[SettingsType.IOControl] as IIOControlSettings;
      m_HardwareSettings = Settings[SettingsType.HardwareSettings] as HardwareSettings;
      m_ImageAcquisitionSettings = Settings[SettingsType.ImageAcquisitionSettings] as IImageAcquisitionSettings;
      m_InspectionSettings = Settings[SettingsType.InspectionSettings] as IInspectionSettings;
      m_StatusMessageService = Services[ServiceType.StatusMessageService] as IStatusMessageService;
      m_WebViewingSettings    = Settings[SettingsType.WebViewingSettings] as IWebViewingSettings;
      if (Initialized)
      {
        m_WebViewingSettings.PropertyChanged += OnWebViewingSettingsChanged;
        m_IOControlSettings.PropertyChanged += OnIOControlChanged;
      }
    }
    /// <summary>
    /// Switching the rewind mode changes Key, so the effective camera distances may change without
    /// either dictionary being touched; raising both notifications lets bound views re-read them.
    /// </summary>
    void OnIOControlChanged(object sender, PropertyChangedEventArgs e)
    {
      if(e.PropertyName == nameof(IIOControlSettings.RewindHandling))
      {
        NotifyPropertyChange(nameof(CameraToDefect));
        NotifyPropertyChange(nameof(CameraToTarget));
      }
     
    }
    /// <summary>
    /// Selecting another web-viewing settings key also changes Key, with the same effect on the two
    /// camera distances as a rewind mode change.
    /// </summary>
    void OnWebViewingSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(IWebViewingSettings.SelectedSettingsKey))
      {
        NotifyPropertyChange(nameof(CameraToDefect));
        NotifyPropertyChange(nameof(CameraToTarget));
      }
    }
    /// <summary>
    /// Kept out of XML serialization; the stored values are in CameraToDefects, and this property
    /// only exposes the entry for the current key.
    /// </summary>
    [XmlIgnore]
    public int CameraToDefect
    {
      get
      {
        // A settings key without its own entry inherits the mode's empty-key value, e.g. in Pharma
        // mode with an unset key the getter returns the seeded 1000.
        if (!CameraToDefects.ContainsKey(Key))
        {
          return CameraToDefects[DefaultKey];
        }
        return CameraToDefects[Key];
      }
      set
      {
        // Before initialization the repeat height and rewind mode are unknown, so the value is
        // dropped without notice.
        if (!Initialized)
        {
          return;
        }
        // The lower limit is two physical repeats. For example, a repeat height of 300 mm lifts a
        // value of 450 to 600.
        // In any mode other than Normal the distance may be negative, so the limit applies to its
        // size and the sign is put back afterwards.
        if (m_IOControlSettings.RewindHandling != RewindHandling.Normal)
        {
          // Math.Sign of zero is zero, so an input of 0 in Reverse or Pharma mode ends up at the
          // positive minimum.
          var sign = Math.Sign(value);
          value = (int)AuxMath.LimitValue(Math.Abs(value), 2 * m_RollSettings.PhysicalRepeatHeight_mm, Int32.MaxValue);
          if (sign < 0) { value = -value; }
        }
        else
        {
          value = (int)AuxMath.LimitValue(value, 2 * m_RollSettings.PhysicalRepeatHeight_mm, Int32.MaxValue);
        }
        // The old value is taken through the same fallback as the getter, so the notification
        // fires only when the effective value seen by readers changes.
        if (!CameraToDefects.TryGetValue(Key, out var current))
        {
          current = CameraToDefects[DefaultKey];
        }
        var notify = current != value;
        // The write always goes under the full key, even when the value matches the inherited
        // default; from then on this settings key keeps its own entry and no longer follows the
        // empty-key default.
        CameraToDefects[Key] = value;
        if (notify)
        {
          NotifyPropertyChange(nameof(CameraToDefect));
        }
      }
    }

    /// <summary>
    /// The per-mode fallback key with an empty settings key; before initialization it uses Normal
    /// mode, matching the seeded constructor entry.
    /// </summary>
    private ValueTuple<RewindHandling, string> DefaultKey
    {
      get
      {
        if (!Initialized)
        {
          return new ValueTuple<RewindHandling, string>(RewindHandling.Normal, string.Empty);
        }
        else
        {
          return new ValueTuple<RewindHandling, string>(m_IOControlSettings.RewindHandling,string.Empty);
        }
      }
    }

    /// <summary>
    /// The lookup key for the current rewind mode and web-viewing settings key, so each settings
    /// key can hold its own distances per mode; before initialization it equals DefaultKey.
    /// </summary>
    private ValueTuple<RewindHandling, string> Key
    {
      get
      {
        if (!Initialized)
        {
          return DefaultKey;
        }
        else
        {
          return new ValueTuple<RewindHandling, string>(m_IOControlSettings.RewindHandling, m_WebViewingSettings.SelectedSettingsKey);
        }
      }
    }
    [XmlIgnore]
    public int CameraToTarget
    {
      get
      {
        // Same fallback as CameraToDefect: a missing entry for the selected key yields the mode's
        // empty-key value.
        if (!CameraToTargets.ContainsKey(Key))
        {
          return CameraToTargets[DefaultKey];
        }
        return CameraToTargets[Key];
      }
      set
      {
        if (!Initialized)
        {
          return;
        }
        // Same sign handling and two-repeat minimum as the CameraToDefect setter; for example with
        // a 250 mm repeat, -300 in Reverse mode becomes -500.
        if (m_IOControlSettings.RewindHandling != RewindHandling.Normal)
        {
          var sign = Math.Sign(value);
          value = AuxMath.LimitValue(Math.Abs(value), (int)(2 * m_RollSettings.PhysicalRepeatHeight_mm), int.MaxValue);
          if (sign < 0) { value = -value; }
        }
        else
        {
          value = AuxMath.LimitValue(value, (int)(2 * m_RollSettings.PhysicalRepeatHeight_mm), int.MaxValue);
        }
        // The clamped distance is converted to lines, placement offset included, and checked
        // against the inspection buffer; a distance that does not fit shows a popup and leaves the
        // stored value untouched, with no notification.
        if (!m_InspectionSettings.FitsInBuffer(ToLines(value)))
        {
          m_StatusMessageService.PopupMessage(UserMessages.TARGETDISTANCE_TOO_LONG);
          return;
        }
        // As for CameraToDefect, the comparison uses the effective old value and the write creates
        // an entry for the current key.
        if (!CameraToTargets.TryGetValue(Key, out var current))
        {
          current = CameraToTargets[DefaultKey];
        }
        var notify = current != value;
        CameraToTargets[Key] = value;
        if (notify)
        {
          NotifyPropertyChange(nameof(CameraToTarget));
        }
      }
    }
    public int PharmaForwardReverseRepeats
    {
      get
      {
        return m_PharmaForwardReverseRepeats;
      }
      set
      {
        // Clamped to 5..20 before the comparison, so out-of-range input only notifies when the
        // clamped result differs from the stored value.
        value = AuxMath.LimitValue(value, 5, 20);
        if (value != m_PharmaForwardReverseRepeats)
        {
          m_PharmaForwardReverseRepeats = value;
          NotifyPropertyChange(nameof(PharmaForwardReverseRepeats));
        }
      }
    }



    /// <summary>
    /// Derived on each read from the current key's distance; these need Initialize to have run
    /// because the conversions dereference the dependency fields.
    /// </summary>
    public long CameraToTarget_lines => ToLines(CameraToTarget);
    public double CameraToTarget_repeats => ToRepeats(CameraToTarget);

    public long CameraToDefectLines => ToLines(CameraToDefect);
    public double CameraToDefectRepeats => ToRepeats(CameraToDefect);


    /// <summary>
    /// Converts millimetres to camera lines and adds the placement offset in lines. The distance
    /// rounds away from zero: at 0.4 mm per line, 1001 mm gives ceil(2502.5) = 2503 and -1001 mm
    /// gives floor(-2502.5) = -2503; a 10 mm offset adds ceil(25) = 25, so 1001 mm yields 2528
    /// lines. The offset always rounds up, even for negative distances.
    /// </summary>
    long ToLines(int millimeters)
    {
      var d = m_HardwareSettings.StripeCameraResolutionMM;
      return (long)(millimeters < 0 ? Math.Floor(millimeters / d) : Math.Ceiling(millimeters / d)) + (long)Math.Ceiling(m_ScanModeInspectionSettings.PlacementOffset_mm / d);
    }

    /// <summary>
    /// Adds the placement offset before dividing by the physical repeat height, so 1000 mm with a
    /// 50 mm offset and a 300 mm repeat gives 3.5 repeats.
    /// </summary>
    private double ToRepeats(int millimeters)
    {
      var rh = m_RollSettings.PhysicalRepeatHeight_mm;
      return (millimeters + m_ScanModeInspectionSettings.PlacementOffset_mm) / rh;
    }

    public int HoldBeforeStop_mm
    {
      get
      {
        return m_HoldBeforeStop_mm;
      }
      set
      {
        // The comparison uses the unclamped input, so setting an out-of-range value again raises
        // the notification once more even though the stored value stays at the limit of the
        // 0..2000 range.
        if (m_HoldBeforeStop_mm != value)
        {
          m_HoldBeforeStop_mm = AuxMath.LimitValue(value, 0, 2000);
          NotifyPropertyChange(nameof(HoldBeforeStop_mm));
        }
      }
    }

    /// <summary>
    /// Read live from the rewinder service on each access, giving 0 when no rewinder is registered,
    /// the service is of another type, or it has no sync information yet.
    /// </summary>
    public double QLinkRewinderSyncOffset
    {
      get
      {
        if (Services.TryGet(ServiceType.QLinkRewinder, out var service))
        {
          if (service is IQLinkRewinder rewinder)
          {
            var syncInfo = rewinder.SyncInfo;
            return syncInfo?.RepeatOffset ?? 0;
          }
        }
        return 0;
      }
    }

    /// <summary>
    /// Removing the handler before adding it keeps a single subscription however often this is
    /// called. Without this call the offset still reads correctly, but no notification tells
    /// bindings it changed.
    /// </summary>
    public void SubscribeToRewinder()
    {
      if (Services.TryGet(ServiceType.QLinkRewinder, out var service))
      {
        if (service is IQLinkRewinder rewinder)
        {
          rewinder.PropertyChanged -= OnRewinderSyncChanged;
          rewinder.PropertyChanged += OnRewinderSyncChanged;
        }
      }
    }

    /// <summary>
    /// A null or empty property name means all properties changed, so it is handled like a SyncInfo
    /// change.
    /// </summary>
    void OnRewinderSyncChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case null:
        case "":
        case nameof(IQLinkRewinder.SyncInfo):
          NotifyPropertyChange(nameof(QLinkRewinderSyncOffset));
          break;
        default:
          break;
      }
    }

    public double RepeatHeight => m_RollSettings.PhysicalRepeatHeight_mm;

    /// <summary>
    /// Millimetres covered by one camera line: the physical height of a stripe divided by its line
    /// count.
    /// </summary>
    public double LineHeight => m_ScanModeInspectionSettings.CameraPhysicalStripeHeight_mm / m_ScanModeInspectionSettings.CameraStripeHeight_lines;

    public int ImagesPerLane => m_RollSettings.ImagesPerLane;

    public double PlacementOffset => m_ScanModeInspectionSettings.PlacementOffset_mm;
    
    /// <summary>
    /// Values below 1 become 1. The notification fires on every set, even when the value is
    /// unchanged.
    /// </summary>
    public int DefectSignalDuration_stripes
    {
      get
      {
        return m_DefectSignalDuration_stripes;
      }
      set
      {
        if (value < 1)
        {
          value = 1;
        }
        if (value != m_DefectSignalDuration_stripes)
        {
          m_DefectSignalDuration_stripes = value;
        }
        NotifyPropertyChange(nameof(DefectSignalDuration_stripes));
      }
    }
    [Description("If true slow down will be cleared when final stop is rising")]
    public bool ClearSlowDownOnRisingFinalStop
    {
      get
      {
        return m_ClearSlowDownOnRisingFinalStop;
      }
      set
      {
        if (value != m_ClearSlowDownOnRisingFinalStop)
        {
          m_ClearSlowDownOnRisingFinalStop = value;
          NotifyPropertyChange(nameof(ClearSlowDownOnRisingFinalStop));
        }
      }
    }
    /// <summary>
    /// Total signal length in lines; with the default 8 stripes and 64 lines per stripe this is 512
    /// lines.
    /// </summary>
    public int SignalDurationLines { get { return m_DefectSignalDuration_stripes * m_ScanModeInspectionSettings.CameraStripeHeight_lines; } }
    [Description("Minimum signal pulse length in micro seconds")]
    public int MinSignalLengthMicros
    {
      get
      {
        return m_MinSignalLengthMicros;
      }
      set
      {
        // Also notifies MinSignalLengthMS because it is derived from the same field; the default
        // 400 µs gives 1 ms there.
        value = AuxMath.LimitValue(value, 0, 5000);
        if (value != m_MinSignalLengthMicros)
        {
          m_MinSignalLengthMicros = value;
          NotifyPropertyChange(nameof(MinSignalLengthMicros));
          NotifyPropertyChange(nameof(MinSignalLengthMS));
        }
      }
    }
    /// <summary>
    /// The minimum signal length in whole milliseconds for millisecond timers, rounded up so no
    /// pulse is shorter than the setting.
    /// </summary>
    public int MinSignalLengthMS => (m_MinSignalLengthMicros + 999) / 1000;
    /// <summary>
    /// Zero whenever alarm control is off in the IO settings, otherwise the seconds value times
    /// 1000, e.g. the default 5 s gives 5000 ms.
    /// </summary>
    public int AlarmSignalDuration_ms { get { return m_IOControlSettings.AlarmControlEnabled ? AlarmSignalDuration_s * 1000 : 0; } }
    public int AlarmSignalDuration_s
    {
      get
      {
        return m_AlarmSignalDuration_s;
      }
      set
      {
        if (value != m_AlarmSignalDuration_s)
        {
          // Raised to at least 1 second; as with HoldBeforeStop_mm, the change test runs on the
          // raw input.
          m_AlarmSignalDuration_s = Math.Max(1, value);
          NotifyPropertyChange(nameof(AlarmSignalDuration_s));
        }
      }
    }
    public int MaxSpeed_mpmin
    {
      get
      {
        return m_MaxSpeed_mpmin;
      }
      set
      {
        if (m_MaxSpeed_mpmin != value)
        {
          // Clamped to 0..500 m/min after the raw comparison.
          m_MaxSpeed_mpmin = AuxMath.LimitValue(value, 0, 500);
          NotifyPropertyChange(nameof(MaxSpeed_mpmin));
        }
      }
    }

    public int DecelTime_s
    {
      get
      {
        return m_DecelTime_s;
      }
      set
      {
        if (m_DecelTime_s != value)
        {
          // Clamped to 1..30 seconds after the raw comparison.
          m_DecelTime_s = AuxMath.LimitValue(value, 1, 30);
          NotifyPropertyChange(nameof(DecelTime_s));
        }
      }
    }

    /// <summary>
    /// Converts m/min to m/s, multiplies by the deceleration time and by 1000 for millimetres: the
    /// defaults 240 m/min and 4 s give 4 m/s × 4 s = 16000 mm.
    /// </summary>
    public double DecelerationDistance_mm { get { return MaxSpeed_mpmin / 60.0 * DecelTime_s * 1000; } }

    public double SlowDownSpeed_mpmin
    {
      get
      {
        return m_SlowDownSpeed_mpmin;
      }

      set
      {
        if (value != m_SlowDownSpeed_mpmin)
        {
          // Clamped to 0..100 m/min; the change test runs on the raw input.
          m_SlowDownSpeed_mpmin = AuxMath.LimitValue(value, 0, 100);
          NotifyPropertyChange(nameof(SlowDownSpeed_mpmin));
        }
      }
    }

    public int SlowDownDistance_mm
    {
      get
      {
        return m_SlowDownDistance_mm;
      }
      set
      {
        if (value != m_SlowDownDistance_mm)
        {
          // Clamped to 0..1000 mm; the change test runs on the raw input.
          m_SlowDownDistance_mm = AuxMath.LimitValue(value, 0, 1000);
          NotifyPropertyChange(nameof(SlowDownDistance_mm));
        }
      }
    }
    public int StartSlowDownDistance_mm
    {
      get
      {
        return m_StartSlowDownDistance_mm;
      }
      set
      {
        if (value != m_StartSlowDownDistance_mm)
        {
          // Clamped to 0..5000 mm after the raw comparison.
          m_StartSlowDownDistance_mm = AuxMath.LimitValue(value, 0, 5000);
          NotifyPropertyChange(nameof(StartSlowDownDistance_mm));
        }
      }
    }

    public int ResumeAfterStart_mm
    {
      get
      {
        return m_ResumeAfterStart;
      }
      set
      {
        if (value != m_ResumeAfterStart)
        {
          // Clamped to 0..10000 mm after the raw comparison.
          m_ResumeAfterStart = AuxMath.LimitValue(value, 0, 10000);
          NotifyPropertyChange(nameof(ResumeAfterStart_mm));
        }
      }
    }

    /// <summary>
    /// Millimetres to lines through the stripe camera resolution, then to repeats through the
    /// corrected repeat height in lines, rounded up: 100 mm at 0.5 mm per line is 200 lines, and
    /// with 150 lines per repeat that is 1.33, so 2 repeats.
    /// </summary>
    public int ResumeAfterStart_repeats => (int)Math.Ceiling(ResumeAfterStart_mm / m_HardwareSettings.StripeCameraResolutionMM / m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines);

    public int StartReinspectionBeforeDefect_repeats
    {
      get
      {
        return m_StartReinspectionBeforeDefect_repeats;  
      }
      set
      {
        if (m_StartReinspectionBeforeDefect_repeats != value)
        {
          // Clamped to 0..5 repeats.
          m_StartReinspectionBeforeDefect_repeats = AuxMath.LimitValue(value, 0, 5);
          NotifyPropertyChange(nameof(StartReinspectionBeforeDefect_repeats));
        }
      }
    }

    public bool UseBrakingCurve 
    {
      get
      {
        return m_UseBrakingCurve;
      }
      set
      {
        if (value != m_UseBrakingCurve)
        {
          m_UseBrakingCurve = value;
          NotifyPropertyChange(nameof(UseBrakingCurve));
        }
      }
    }

    public bool PharmaSlowDownAtFirstDefect
    {
      get
      {
        return m_PharmaStopInspectionAtFirstDefect;
      }
      set
      {
        if (m_PharmaStopInspectionAtFirstDefect != value)
        {
          m_PharmaStopInspectionAtFirstDefect = value;
          NotifyPropertyChange(nameof(PharmaSlowDownAtFirstDefect));
        }       
      }
    }

    public bool PharmaStopInspectionAtFirstDefect
    {
      get
      {
        return m_PharmaSlowDownAtFirstDefect;
      }
      set
      {
        if (m_PharmaSlowDownAtFirstDefect != value)
        {
          m_PharmaSlowDownAtFirstDefect = value;
          NotifyPropertyChange(nameof(PharmaStopInspectionAtFirstDefect));
        }
      }
    }

    public bool PharmaAccelerateOnReverse
    {
      get
      {
        return m_PharmaAccelerateOnReverse;
      }
      set
      {
        if(m_PharmaAccelerateOnReverse != value)
        {
          m_PharmaAccelerateOnReverse = value;
          NotifyPropertyChange(nameof(PharmaAccelerateOnReverse));
        }
      }
    }

    /// <summary>
    /// Not clamped; zero and negative values are stored as given.
    /// </summary>
    [Description("Special value for defect/slowdown signals during defect accumulation. Signals should be only generated, if continuated count of defects (currently defective repeats) is reached that value. If this value is 0 or negative, defect accumulation is deactivated.")]
    [StoreAsUser]
    public int DefectRepeatAccumulation
    {
      get
      {
        return m_DefectRepeatAccumulation;
      }
      set
      {
        if (value != m_DefectRepeatAccumulation)
        {
          m_DefectRepeatAccumulation = value;
          NotifyPropertyChange(nameof(DefectRepeatAccumulation));
        }
      }
    }

    /// <summary>
    /// Not clamped; the field starts at -1.
    /// </summary>
    public double QLinkDefectOffsetRepeats
    {
      get
      {
        return m_QLinkDefectOffsetRepeats;
      }
      set
      {
        if (value != m_QLinkDefectOffsetRepeats)
        {
          m_QLinkDefectOffsetRepeats = value;
          NotifyPropertyChange(nameof(QLinkDefectOffsetRepeats));
        }
      }
    }

    public int FinalStopConfirmationDistanceLimit_mm
    {
      get
      {
        return m_FinalStopConfirmationDistanceLimit_mm;
      }
      set
      {
        // While final-stop confirmation is off, any limit is forced to 0.
        if (!m_FinalStopConfirmation)
        {
          value = 0;
        }
        if (value != m_FinalStopConfirmationDistanceLimit_mm)
        {
          m_FinalStopConfirmationDistanceLimit_mm = value;
          NotifyPropertyChange(nameof(FinalStopConfirmationDistanceLimit_mm));
        }
      }
    }

    public bool FinalStopConfirmation
    {
      get
      {
        return m_FinalStopConfirmation;
      }
      set
      {
        if (value != m_FinalStopConfirmation)
        {
          m_FinalStopConfirmation = value;
          // Toggling the switch resets the limit to 1000 mm when turned on or 0 when turned off,
          // discarding an earlier custom limit, and both properties raise notifications.
          m_FinalStopConfirmationDistanceLimit_mm = value ? 1000 : 0;
          NotifyPropertyChange(nameof(FinalStopConfirmation));
          NotifyPropertyChange(nameof(FinalStopConfirmationDistanceLimit_mm));
        }
      }
    }
    #endregion


    /// <summary>
    /// Initial values used until a stored configuration is assigned; they are set directly and so
    /// do not pass through the setter clamps.
    /// </summary>
    int m_PharmaForwardReverseRepeats = 10;
    int m_MaxSpeed_mpmin = 240;
    int m_DecelTime_s = 4;
    int m_ResumeAfterStart = 100;
    int m_DefectSignalDuration_stripes = 8;

    double m_SlowDownSpeed_mpmin = 15;
    int m_AlarmSignalDuration_s = 5;

    bool m_PharmaSlowDownAtFirstDefect = true;
    bool m_PharmaStopInspectionAtFirstDefect = true;
    int m_MinSignalLengthMicros = 400;
    int m_FinalStopConfirmationDistanceLimit_mm = 1000;
    bool m_FinalStopConfirmation = true;
    double m_QLinkDefectOffsetRepeats = -1;
    /// <summary>
    /// Only core-stored settings are copied. Each value goes through this instance's setter, so
    /// clamps and notifications apply to copied values as well.
    /// </summary>
    public void AssignAs(object src, StoreIn storeIn)
    {
      if (storeIn == StoreIn.core)
      {
        if (src is IPlacementSettings other)
        {
          this.MaxSpeed_mpmin = other.MaxSpeed_mpmin;
          this.DecelTime_s = other.DecelTime_s;
          this.HoldBeforeStop_mm = other.HoldBeforeStop_mm;
          this.ResumeAfterStart_mm = other.ResumeAfterStart_mm;
          this.DefectSignalDuration_stripes = other.DefectSignalDuration_stripes;
          this.SlowDownDistance_mm = other.SlowDownDistance_mm;
          this.SlowDownSpeed_mpmin = other.SlowDownSpeed_mpmin;          
          this.AlarmSignalDuration_s = other.AlarmSignalDuration_s;
          this.StartReinspectionBeforeDefect_repeats = other.StartReinspectionBeforeDefect_repeats;
          this.PharmaSlowDownAtFirstDefect = other.PharmaSlowDownAtFirstDefect;
          this.PharmaStopInspectionAtFirstDefect = other.PharmaStopInspectionAtFirstDefect;
          this.PharmaAccelerateOnReverse = other.PharmaAccelerateOnReverse;
          this.StartSlowDownDistance_mm = other.StartSlowDownDistance_mm;
          this.QLinkDefectOffsetRepeats = other.QLinkDefectOffsetRepeats;
          this.UseBrakingCurve = other.UseBrakingCurve;
          this.MinSignalLengthMicros = other.MinSignalLengthMicros;
          this.PharmaForwardReverseRepeats = other.PharmaForwardReverseRepeats;
          // FinalStopConfirmation is copied before the limit: its setter resets the limit to 1000
          // or 0, and the limit setter forces 0 while confirmation is off, so the reverse order
          // could lose the source's limit.
          this.FinalStopConfirmation = other.FinalStopConfirmation;
          this.FinalStopConfirmationDistanceLimit_mm = other.FinalStopConfirmationDistanceLimit_mm;
          this.ClearSlowDownOnRisingFinalStop= other.ClearSlowDownOnRisingFinalStop;
          // Camera distances are not copied above; they come across here, and only when the source
          // is a concrete PlacementSettings.
          HandleObsoleteSettings(other);
        }        
      }
    }

    /// <summary>
    /// Migrates legacy single distances into the per-mode dictionaries. The oldest form,
    /// CameraToTarget_mm or CameraToDefect_mm, is first moved into ForwardTarget or
    /// ForwardDefectFound. Then the source dictionaries are taken over, any remaining Forward value
    /// is written to the Normal and Pharma empty-key entries, and any Reverse value to the Reverse
    /// entry. Each legacy value is set to null once moved.
    /// </summary>
    private void HandleObsoleteSettings(IPlacementSettings source) 
    {
      if (source is PlacementSettings other)
      {
        // Example: a source with only CameraToTarget_mm = 4500 ends with CameraToTargets[(Normal,
        // "")] and [(Pharma, "")] set to 4500 and CameraToTarget_mm and ForwardTarget null.
        this.CameraToTarget_mm = other.CameraToTarget_mm;
        if(CameraToTarget_mm != null)
        {
          this.ForwardTarget = other.CameraToTarget_mm.Value;
          this.CameraToTarget_mm = null;
        }
        else
        {
          this.ForwardTarget = other.ForwardTarget;
          this.ReverseTarget = other.ReverseTarget;
        }
        this.CameraToDefect_mm = other.CameraToDefect_mm;
        if (CameraToDefect_mm != null)
        {
          this.ForwardDefectFound = CameraToDefect_mm.Value;
          this.CameraToDefect_mm = null;
        }
        else
        {
          this.ForwardDefectFound = other.ForwardDefectFound;
          this.ReverseDefectFound = other.ReverseDefectFound;
        }
        // These are reference assignments, so afterwards this instance and the source share the
        // same dictionary objects, and the entries written below also appear in the source.
        this.CameraToDefects = other.CameraToDefects;
        this.CameraToTargets = other.CameraToTargets;
        if(ForwardDefectFound !=null)
        {
          this.CameraToDefects[new ValueTuple<RewindHandling, string>(RewindHandling.Normal, string.Empty)] = ForwardDefectFound.Value;
          this.CameraToDefects[new ValueTuple<RewindHandling, string>(RewindHandling.Pharma, string.Empty)] = ForwardDefectFound.Value;
          ForwardDefectFound = null;
        }
        if (ReverseDefectFound != null)
        {
          this.CameraToDefects[new ValueTuple<RewindHandling, string>(RewindHandling.Reverse, string.Empty)] = ReverseDefectFound.Value;
          ReverseDefectFound = null;
        }
        if (ForwardTarget != null)
        {
          this.CameraToTargets[new ValueTuple<RewindHandling, string>(RewindHandling.Normal, string.Empty)] = ForwardTarget.Value;
          this.CameraToTargets[new ValueTuple<RewindHandling, string>(RewindHandling.Pharma, string.Empty)] = ForwardTarget.Value;
          ForwardTarget = null;
        }
        if (ReverseTarget != null)
        {
          this.CameraToTargets[new ValueTuple<RewindHandling, string>(RewindHandling.Reverse, string.Empty)] = ReverseTarget.Value;
          ReverseTarget = null;
        }
      }
    }

    /// <summary>
    /// The legacy properties have a null default, so the XML serializer leaves them out once
    /// migration has set them to null.
    /// </summary>
    [Obsolete("Moved to ForwardTarget")]
    [DefaultValue(null)]
    public int? CameraToTarget_mm { get; set; }
    
    [Obsolete("Moved to ForwardDefectFound")]
    [DefaultValue(null)]
    public int? CameraToDefect_mm { get; set; }

    [Obsolete("former cameratotarget for pharma")]
    [DefaultValue(null)]
    public int? ForwardTarget { get; set; }
    [Obsolete("former cameratotarget for rewindercontrol")]
    [DefaultValue(null)]
    public int? ReverseTarget { get; set; }

    [Obsolete("former cameratodefect for pharma")]
    [DefaultValue(null)]
    public int? ForwardDefectFound { get; set; }

    [Obsolete(" former cameratodefect for rewindercontrol")]
    [DefaultValue(null)]
    public int? ReverseDefectFound { get; set; }

    /// <summary>
    /// Flat snapshot of every IPlacementSettings value as plain auto-properties. Nothing here is
    /// recomputed from other settings except MinSignalLengthMS, and rewinder subscription does
    /// nothing.
    /// </summary>
    private class CloneablePlacementSettings : BaseSettingsClone, IPlacementSettings
    {
      public int ImagesPerLane { get; set; }
      public int CameraToDefect { get; set; }
      public long CameraToDefectLines { get; set; }
      public double CameraToDefectRepeats { get; set; }
      public int CameraToTarget { get; set; }
      public long CameraToTarget_lines { get; set; }
      public double CameraToTarget_repeats { get; set; }
      public double PlacementOffset { get; set; }
      public double QLinkRewinderSyncOffset { get; set; }
      public double RepeatHeight { get; set; }
      public int HoldBeforeStop_mm { get; set; }
      public int ResumeAfterStart_mm { get; set; }
      public int ResumeAfterStart_repeats { get; set; }
      public int DefectSignalDuration_stripes { get; set; }
      public double LineHeight { get; set; }
      public int AlarmSignalDuration_ms { get; set; }
      public int AlarmSignalDuration_s { get; set; }
      public int SignalDurationLines { get; set; }
      public int MinSignalLengthMicros { get; set; }
      public int MinSignalLengthMS => (MinSignalLengthMicros + 999) / 1000;
      public int MaxSpeed_mpmin { get; set; }
      public int DecelTime_s { get; set; }
      public double DecelerationDistance_mm { get; set; }
      public double SlowDownSpeed_mpmin { get; set; }
      public int SlowDownDistance_mm { get; set; }
      public int StartSlowDownDistance_mm { get; set; }
      public int StartReinspectionBeforeDefect_repeats { get; set; }
      public bool PharmaSlowDownAtFirstDefect { get; set; }
      public bool PharmaStopInspectionAtFirstDefect { get; set; }
      public bool PharmaAccelerateOnReverse { get; set; }
      public int DefectRepeatAccumulation { get; set; }
      public double QLinkDefectOffsetRepeats { get; set; }
      public int FinalStopConfirmationDistanceLimit_mm { get; set; }
      public bool FinalStopConfirmation { get; set; }
      public bool UseBrakingCurve { get; set; }
      public int PharmaForwardReverseRepeats { get; set; }
      public bool ClearSlowDownOnRisingFinalStop { get; set; }

      public void SubscribeToRewinder()
      {
      }
    }

    /// <summary>
    /// Builds a snapshot and passes it to AssignFromOther on this instance before returning it. The
    /// result is the nested snapshot type, not a PlacementSettings, so AssignAs from it does not
    /// reach HandleObsoleteSettings.
    /// </summary>
    public object Clone()
    {
      var clone = new CloneablePlacementSettings();
      this.AssignFromOther(clone);
      return clone;
    }
  }
}
