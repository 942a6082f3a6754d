/*
 * Holds the display settings for a graphical defect queue as change-notifying properties that are
 * kept in a file. Each setter ignores a value equal to the current one, and some also ignore null,
 * zero or negative input, so a change notification is raised only when a stored value actually
 * changes. AssignAs copies another instance through these setters, so the same checks apply, and
 * then turns two legacy fields into FlowDirection and UsedQueue. Initialize resolves services and
 * related settings from the registry. The computed properties that read those fields need
 * Initialize to have succeeded first. After that, the two mutually exclusive show flags depend on
 * a license feature and are cleared whenever rewind handling changes to anything but None.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using Newtonsoft.Json;
using Brilato.Licensing;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core
{
  /// <summary>
  /// Stores serializable Settings for GraphicalDefectQueueDisplay.
  /// </summary>
  [StoreIn(StoreIn.File)]
  [ObsoleteFileName("GraphicalDefectQueueSettings.xml")]
  public class DefectQueueSettings: NotifyPropertyChanged, IInitializableSettings, IDefectQueueSettings
  {
    /// <summary>
    /// Most colors are stored as strings. Values built from Colors.X.ToString() take the WPF
    /// "#AARRGGBB" form, and the literals take the "#RRGGBB" form.
    /// </summary>
    private string m_RepeatColor = "#B5E6FF";
    private string m_SignalColor = Colors.Red.ToString();
    private string m_DefectColor = Colors.Orange.ToString();
    private string targetPositionColor = "#2482DB";
    private string backgroundColor = Colors.White.ToString();
    private string m_SelectedColor = Colors.Green.ToString();
    private string m_DirectionArrowColor = "#2482DB";
    /// <summary>
    /// Unlike the other colors, these two are kept as Color structs.
    /// </summary>
    private Color m_RewoundColor = Colors.Gray;
    private Color m_CameraPositionColor = Colors.Green;

    private int m_LastWindowPosLeft;
    private int m_LastWindowPosTop;
    /// <summary>
    /// Backs VisibleWebRange. It starts at 8000 and stays positive, because its setter rejects zero
    /// and negative values.
    /// </summary>
    private double m_VisibleWebLength = 8000.0;
    private FlowDirections m_flowDirection = FlowDirections.TopToBottom;

    private int m_ControlLengthInWebDirection = 1000;
    private int m_ControlLengthInLateralDirection = 30;
    private int m_IntervalInMs = 200;
    private int m_CorrectionThreshold = 3;

    /// <summary>
    /// Has no initializer, so it starts as the enum's default value until AssignAs or
    /// HandleObsoleteSettings sets it.
    /// </summary>
    private UsedDefectQueue m_UsedQueue;
    private bool m_Show;
    private bool m_ShowDefectOnTarget;
    private bool m_ShowNextDefectToBePlaced;
    private double m_VisibleWebRangeBeforeCamera;
    private bool m_ShowRepeatID;
    private bool m_RemoveRewoundDefects = true;
    private bool m_ShowNotFlashedStripesCount;

    /// <summary>
    /// All five references stay null until Initialize resolves them, and the Initialized property
    /// checks them.
    /// </summary>
    private IInspectionService m_inspectionService;
    private ZoneProcessingSettings m_zoneProcessingSettings;
    private IInspectionSettings m_inspectionSettings;
    private ILicenseService m_LicenseService;
    private IIOControlSettings m_IOControlSettings;

    /// <summary>
    /// Returns a new one-element array on every access.
    /// </summary>
    public IEnumerable<SettingsType> Types => new[] { SettingsType.DefectQueueSettings };

    public string RepeatColor
    {
      get { return m_RepeatColor; }
      set
      {
        // A null value leaves the previous color in place, so loading a file that lacks this color
        // keeps the default.
        if (value != null && value != m_RepeatColor)
        {
          m_RepeatColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public string DefectColorOutsideTargetDistance
    {
      get { return m_DefectColor; }
      set
      {
        if (value != null && value != m_DefectColor)
        {
          m_DefectColor = value;
          NotifyPropertyChange();
        }
      }
    }

    /// <summary>
    /// Backed by m_SignalColor, which defaults to red. The outside-distance color above is backed
    /// by m_DefectColor, which defaults to orange.
    /// </summary>
    public string DefectColorWithinTargetDistance
    {
      get { return m_SignalColor; }
      set
      {
        if (value != null && value != m_SignalColor)
        {
          m_SignalColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public Color RewoundColor
    {
      get { return m_RewoundColor; }
      set
      {
        if (m_RewoundColor != value)
        {
          m_RewoundColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public Color CameraPositionColor
    {
      get { return m_CameraPositionColor; }
      set
      {
        if (m_CameraPositionColor != value)
        {
          m_CameraPositionColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public string TargetPositionColor
    {
      get { return targetPositionColor; }
      set
      {
        if ((value != null) & (value != targetPositionColor))
        {
          targetPositionColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public string BackgroundColor
    {
      get { return backgroundColor; }
      set
      {
        if (value != null && value != backgroundColor)
        {
          backgroundColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public string SelectedColor
    {
      get { return m_SelectedColor; }
      set
      {
        if (value != null && value != m_SelectedColor)
        {
          m_SelectedColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public string DirectionArrowColor
    {
      get { return m_DirectionArrowColor; }
      set
      {
        if (value != null && value != m_DirectionArrowColor)
        {
          m_DirectionArrowColor = value;
          NotifyPropertyChange();
        }
      }
    }

    public double VisibleWebRange
    {
      get { return m_VisibleWebLength; }
      set
      {
        // Zero or negative ranges are ignored silently, and the old value stays.
        if (value > 0 && value != m_VisibleWebLength)
        {
          m_VisibleWebLength = value;
          NotifyPropertyChange();
        }
      }
    }

    public FlowDirections FlowDirection
    {
      get { return m_flowDirection; }
      set
      {
        if (value != m_flowDirection)
        {
          // The value is passed through AuxMath.LimitValue with LeftToRight and BottomToTop as
          // bounds, by their numeric values, before it is stored.
          var newValue = (FlowDirections)AuxMath.LimitValue((int)value, (int)FlowDirections.LeftToRight, (int)FlowDirections.BottomToTop);

          m_flowDirection = newValue;
          NotifyPropertyChange();
        }
      }
    }

    public int ControlLengthInWebDirection
    {
      get { return m_ControlLengthInWebDirection; }
      set
      {
        if (value > 0 && value != m_ControlLengthInWebDirection)
        {
          m_ControlLengthInWebDirection = value;
          NotifyPropertyChange();
        }
      }
    }

    public int ControlLengthInLateralDirection
    {
      get { return m_ControlLengthInLateralDirection; }
      set
      {
        if (value > 0 && value != m_ControlLengthInLateralDirection)
        {
          m_ControlLengthInLateralDirection = value;
          NotifyPropertyChange();
        }
      }
    }

    public int IntervalInMs
    {
      get { return m_IntervalInMs; }
      set
      {
        if (value > 0 && value != m_IntervalInMs)
        {
          m_IntervalInMs = value;
          NotifyPropertyChange();
        }
      }
    }

    /// <summary>
    /// Accepts any integer, including negative screen coordinates, with no range check.
    /// </summary>
    [NoLogging]
    public int LastWindowPosLeft
    {
      get { return m_LastWindowPosLeft; }
      set
      {
        if (value != m_LastWindowPosLeft)
        {
          m_LastWindowPosLeft = value;
          NotifyPropertyChange();
        }
      }
    }

    [NoLogging]
    public int LastWindowPosTop
    {
      get { return m_LastWindowPosTop; }
      set
      {
        if (value != m_LastWindowPosTop)
        {
          m_LastWindowPosTop = value;
          NotifyPropertyChange();
        }
      }
    }

    public int CorrectionThresold
    {
      get { return m_CorrectionThreshold; }
      set
      {
        // A value of zero or below is dropped. A positive value is then bounded by
        // AuxMath.LimitValue to 1 through 25.
        if (value > 0 && value != CorrectionThresold)
        {
          m_CorrectionThreshold = AuxMath.LimitValue(value, 1, 25);
          NotifyPropertyChange();
        }
      }
    }
    /// <summary>
    /// This dereferences m_inspectionService without a null check, so it throws if Initialize has
    /// not resolved that service.
    /// </summary>
    public bool InspectionEnabled => m_inspectionService.InspectionEnabled;

    /// <summary>
    /// The defect queue strip holds this many repeat elements at most (the designer's sample strip
    /// shows as many).
    /// </summary>
    public int MaxRepeats => 100;

    public int MinimizedLeft => 399;

    public int MinimizedTop => nqConst.MinimizedWindowIconTop;

    public int MinimizedWidth
      => 128;

    /// <summary>
    /// Like InspectionEnabled, this reads a field that only Initialize sets.
    /// </summary>
    public long StripedBitmapRingBufferLines => m_inspectionSettings.StripedBitmapRingBufferLines;

    /// <summary>
    /// Short-circuit order matters here. When the production data or its ZoneProcessing is null,
    /// the two settings objects are never touched.
    /// </summary>
    public bool TeachingEnabled => tsProductionData.Instance?.ZoneProcessing != null
                                   && m_inspectionSettings.UseFineInspection
                                   && m_zoneProcessingSettings.TeachingEnabled;

    public bool Show
    {
      get { return m_Show; }
      set
      {
        if (m_Show != value)
        {
          m_Show = value;
          NotifyPropertyChange();
        }
      }
    }
    
    public UsedDefectQueue UsedQueue
    {
      get
      {
        return m_UsedQueue;
      }
      set
      {
        if(m_UsedQueue != value)
        {
          m_UsedQueue = value;
          NotifyPropertyChange();
        }
      }
    }

    public bool ShowDefectOnTarget
    {
      get { return m_ShowDefectOnTarget; }
      set
      {
        // The license gate applies only after Initialize has resolved the license service. Before
        // that, a true value passes through unchanged.
        if (m_LicenseService != null)
        {
          value = value && m_LicenseService.IsLicenseFeatureEnabled(Licenses.DisplayNextRewind);
        }

        if (value != m_ShowDefectOnTarget)
        {
          m_ShowDefectOnTarget = value;
          NotifyPropertyChange();

          // Only switching on clears the sibling flag. Switching off leaves
          // ShowNextDefectToBePlaced as it is.
          if (value)
          {
            m_ShowNextDefectToBePlaced = false; 
            NotifyPropertyChange(nameof(ShowNextDefectToBePlaced));
          }
        }
      }
    }

    public bool ShowNextDefectToBePlaced
    {
      get { return m_ShowNextDefectToBePlaced; }
      set
      {
        if (m_LicenseService != null)
        {
          value = value && m_LicenseService.IsLicenseFeatureEnabled(Licenses.DisplayNextRewind);
        }

        if (value != m_ShowNextDefectToBePlaced)
        {
          m_ShowNextDefectToBePlaced = value;
          NotifyPropertyChange();

          // This mirrors ShowDefectOnTarget: turning this flag on forces the other off and
          // notifies for it, so at most one of the two is true.
          if (value)
          {
            m_ShowDefectOnTarget = false;
            NotifyPropertyChange(nameof(ShowDefectOnTarget));
          }
        }
      }
    }

    public double VisibleWebRangeBeforeCamera
    {
      get { return m_VisibleWebRangeBeforeCamera; }
      set
      {
        // The sign is discarded, so -500 and 500 both store 500.
        value = Math.Abs(value);

        if (value != m_VisibleWebRangeBeforeCamera)
        {
          m_VisibleWebRangeBeforeCamera = value;
          NotifyPropertyChange();
        }
      }
    }

    public bool ShowRepeatID
    {
      get { return m_ShowRepeatID; }
      set
      {
        if (value != m_ShowRepeatID)
        {
          m_ShowRepeatID = value;
          NotifyPropertyChange();
        }
      }
    }

    public bool RemoveRewoundDefects
    {
      get { return m_RemoveRewoundDefects; }
      set
      {
        if (value != m_RemoveRewoundDefects)
        {
          m_RemoveRewoundDefects = value;
          NotifyPropertyChange();
        }
      }
    }

    public bool ShowNotFlashedStripesCount
    {
      get { return m_ShowNotFlashedStripesCount; }
      set
      {
        if (value != m_ShowNotFlashedStripesCount)
        {
          m_ShowNotFlashedStripesCount = value;

          NotifyPropertyChange();
        }
      }
    }

    /// <summary>
    /// This is read only by HandleObsoleteSettings, which turns it into UsedQueue and then resets
    /// it to null.
    /// </summary>
    [Obsolete("Use UsedDefectQueue instead.")]
    [DefaultValue(null)]
    public bool? UsePlacementQueue { get; set; }

    /// <summary>
    /// When present in a loaded source, this becomes FlowDirection through HandleObsoleteSettings
    /// and is then reset to null.
    /// </summary>
    [Obsolete("Use FlowDirection instead")]
    [DefaultValue(null)]
    public int? OrientationIndex { get; set; }

    /// <summary>
    /// Copies values only for file storage and only from an IDefectQueueSettings source. In any
    /// other case nothing changes.
    /// </summary>
    public void AssignAs(object source, StoreIn storeIn)
    {
      if (storeIn == StoreIn.File)
      {
        var ss = source as IDefectQueueSettings;
        if (ss != null)
        {
          // Assigning through the setters keeps their rules. A null color or a non-positive length
          // in the source leaves this instance's value unchanged, not overwritten.
          BackgroundColor = ss.BackgroundColor;
          ControlLengthInLateralDirection = ss.ControlLengthInLateralDirection;
          ControlLengthInWebDirection = ss.ControlLengthInWebDirection;
          DefectColorOutsideTargetDistance = ss.DefectColorOutsideTargetDistance;
          DefectColorWithinTargetDistance = ss.DefectColorWithinTargetDistance;
          DirectionArrowColor = ss.DirectionArrowColor;
          CorrectionThresold = ss.CorrectionThresold;
          IntervalInMs = ss.IntervalInMs;
          LastWindowPosLeft = ss.LastWindowPosLeft;
          LastWindowPosTop = ss.LastWindowPosTop;
          RepeatColor = ss.RepeatColor;
          SelectedColor = ss.SelectedColor;
          TargetPositionColor = ss.TargetPositionColor;
          CameraPositionColor = ss.CameraPositionColor;
          RewoundColor = ss.RewoundColor;
          VisibleWebRange = ss.VisibleWebRange;
          Show = ss.Show;
          // The order matters. If the source has both show flags true, ShowDefectOnTarget is set
          // first, and then ShowNextDefectToBePlaced clears it, so only the second stays true.
          ShowDefectOnTarget = ss.ShowDefectOnTarget;
          ShowNextDefectToBePlaced = ss.ShowNextDefectToBePlaced;
          VisibleWebRangeBeforeCamera = ss.VisibleWebRangeBeforeCamera;
          ShowRepeatID = ss.ShowRepeatID;
          RemoveRewoundDefects = ss.RemoveRewoundDefects;
          ShowNotFlashedStripesCount = ss.ShowNotFlashedStripesCount;

          // FlowDirection and UsedQueue are not copied above. They come only from here, and only
          // when the source is a concrete DefectQueueSettings.
          HandleObsoleteSettings(ss);

        }
      }
    }

    /// <summary>
    /// True only when all five dependencies resolved to the expected types. A failed 'as' cast
    /// leaves a null, so the next Initialize call tries again.
    /// </summary>
    public bool Initialized => m_inspectionService != null
                               && m_zoneProcessingSettings != null
                               && m_inspectionSettings != null
                               && m_LicenseService != null
                               && m_IOControlSettings != null;

    public void Initialize()
    {
      // A call on an instance that is already initialized does nothing. The call that resolves
      // all services and settings also subscribes once to the rewind handling change.
      if (Initialized)
      {
        return;
      }

      // Each 'as' cast gives null instead of throwing when the registry holds an object of another
      // type.
      m_inspectionService = ServiceExtensions.Services[ServiceType.InspectionService] as IInspectionService;
      m_zoneProcessingSettings = Settings[SettingsType.ZoneProcessingSettings] as ZoneProcessingSettings;
      m_inspectionSettings = Settings[SettingsType.InspectionSettings] as IInspectionSettings;
      m_LicenseService = ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;
      m_IOControlSettings = Settings[SettingsType.IOControlSettings] as IIOControlSettings;

      // Subscribing only after every dependency is present means the handler can rely on
      // m_IOControlSettings being non-null.
      if (Initialized)
      {
        m_IOControlSettings.PropertyChanged += OnIOControlSettingsChanged;
      }
    }

    /// <summary>
    /// Any rewind handling other than None clears both show flags at once.
    /// </summary>
    private void OnIOControlSettingsChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(m_IOControlSettings.RewindHandling))
      {
        if (m_IOControlSettings.RewindHandling != RewindHandling.None)
        {
          // The backing fields are written directly, so no license check runs. Both notifications
          // are raised even when a flag was already false.
          m_ShowDefectOnTarget = false;
          m_ShowNextDefectToBePlaced = false;
          NotifyPropertyChange(nameof(ShowDefectOnTarget));
          NotifyPropertyChange(nameof(ShowNextDefectToBePlaced));
        }
      }
    }

    /// <summary>
    /// Migrates the two legacy fields from a loaded instance. A source of any other
    /// IDefectQueueSettings type leaves FlowDirection and UsedQueue untouched.
    /// </summary>
    private void HandleObsoleteSettings(IDefectQueueSettings source)
    {  
      var ss = source as DefectQueueSettings;
      if (ss != null)
      {
        // This overwrites this instance's legacy index with the source's index before it is
        // checked.
        OrientationIndex = ss.OrientationIndex;
        if (OrientationIndex != null)
        {
          // The legacy integer is cast and then passes through the FlowDirection setter, which
          // applies that setter's bounds. Clearing the index afterwards means the migration
          // happens only once.
          FlowDirection = (FlowDirections)OrientationIndex.Value;
          OrientationIndex = null;
        }
        else
          FlowDirection = ss.FlowDirection;

        UsePlacementQueue = ss.UsePlacementQueue;
        if (UsePlacementQueue != null)
        {
          // For example, a legacy true selects DefectOnTarget and a legacy false selects
          // LatestDefects. A null falls back to the source's UsedQueue.
          UsedQueue = UsePlacementQueue.Value
                    ? UsedDefectQueue.DefectOnTarget
                    : UsedDefectQueue.LatestDefects;
          UsePlacementQueue = null;
        }
        else
          UsedQueue = ss.UsedQueue;
      }
    }
  }
}
