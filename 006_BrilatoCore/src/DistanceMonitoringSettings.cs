using AuxiliaryFunctions;
using Brilato.Licensing;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeContracts.Pattern;

namespace Brilato.Core
{
  /// <summary>
  /// Declaration of distance monitoring settings.
  /// </summary>
  [StoreIn(StoreIn.SystemSettings), ObsoleteFileName("Core_DistanceMonitoringSettings_nqSystemSettingDistanceMonitoring.xml"), ObsoleteFileName("nqSystemSettingDistanceMonitoring.xml")]
  public class DistanceMonitoringSettings : NotifyPropertyChanged, IInitializableSettings, IDistanceMonitoringSettings, IGrayValueProfileSettings
  {
    #region internal classes

    /// <summary>
    /// Plain copy of the settings returned by Clone. It carries both interfaces but has no license
    /// lookup and raises no change notifications. EvaluationMode and the minimum pixel count are
    /// fixed here, just as in the outer class.
    /// </summary>
    private class CloneableDistanceMonitoringSettings : BaseSettingsClone, IDistanceMonitoringSettings, IGrayValueProfileSettings
    {
      #region properties

      public bool Enabled { get; set; }

      public int InitialProcessingAreaWidth { get; set; }

      public int InitialProcessingAreaHeight { get; set; }

      public Color ProcessingAreaColor { get; set; }

      public byte ProcessingAreaAlpha { get; set; }

      public int SkipMeasurements { get; set; }

      public InspectionResultFileEntryFrequency ProtocolEntryFrequency { get; set; }

      public int IconBasedUpSamplingScaleX { get; set; }

      public int IconBasedUpSamplingScaleY { get; set; }

      public bool DebugDisableInspection { get; set; }

      public bool DebugHideResults { get; set; }

      public bool DebugShowGrayValueProfileInEditor { get; set; }

      public bool DebugDisableMeasurement { get; set; }

      public int ProcessingAreaTransparency { get; set; }

      public string ProcessingAreaColorName { get; set; }

      public GrayValueProfileEvaluationMode EvaluationMode
      {
        // Always the enum default, matching the outer class, so a clone never differs from its
        // source in this value.
        get { return default(GrayValueProfileEvaluationMode); }
      }

      public int MaximumNumberOfPixelsPerProcessingLine { get; set; }

      public int MaximumNumberOfProcessingLinesPerMeasurement { get; set; }

      public int MaximumNumberOfZonesAllowed { get; set; }

      public int MinimumNumberOfPixelsPerProcessingLine
      {
        // Reads the outer constant (5) rather than storing a copy, so a clone cannot carry a
        // different minimum.
        get { return DistanceMonitoringSettings.MinimumNumberOfPixelsPerProcessingLine; }
      }

      public GrayValueProfileChannelIndex ColorChannel { get; set; }

      public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; set; }

      public GrayValueProfileFilterType FilterType { get; set; }

      public int MinimumGradientPerEdgePixel { get; set; }

      #endregion
    }

    #endregion internal classes

    #region static fields

    /// <summary>
    /// One static logger is shared by all instances. Enabled uses it to warn each time it is read
    /// before Initialize has found a license service.
    /// </summary>
    private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    #endregion static fields

    #region constants

    /// <summary>
    /// Minimum number of pixels per processing line.
    /// </summary>
    public const int MinimumNumberOfPixelsPerProcessingLine = 5;

    /// <summary>
    /// Minimum number of processing lines per measurement.
    /// </summary>
    public const int MinimumNumberOfProcessingLinesPerMeasurement = 1;

    #endregion constants

    #region fields

    private GrayValueProfileChannelIndex m_ColorChannel;

    private GrayValueProfilePreciseEdgeDetectionMethod m_EdgeDetectionMethod;

    private GrayValueProfileFilterType m_FilterType;

    private int m_IconBasedUpSamplingScaleX = 4;

    private int m_IconBasedUpSamplingScaleY = 4;

    private int m_InitialNumberOfPixelsPerProcessingLine = 20;

    private int m_InitialNumberOfProcessingLinesPerMeasurement = 20;

    private ILicenseService m_licenseService;

    private int m_MaximumNumberOfPixelsPerProcessingLine = 20;

    private int m_MaximumNumberOfProcessingLinesPerMeasurement = 20;

    private int m_MaximumNumberOfZonesAllowed = 8;

    private int m_MinimumGradientPerEdgePixel = 5;

    private string m_ProcessingAreaColorName = Color.Violet.Name;

    private int m_ProcessingAreaTransparency = 75;

    private InspectionResultFileEntryFrequency m_ProtocolEntryFrequency;

    private int m_SkipMeasurements;

    #endregion fields

    #region public properties

    /// <summary>
    /// Determines whether the 'gray', 'red', 'green' or 'blue' channel should be used for the edge detection and measurement.
    /// </summary>
    [Description("Determines whether the 'gray', 'red', 'green' or 'blue' channel should be used for the edge detection and measurement.")]
    public GrayValueProfileChannelIndex ColorChannel
    {
      get { return m_ColorChannel; }
      set
      {
        // Only a real change raises PropertyChanged, so assigning the same value again stays
        // silent. Every setter here follows this rule.
        if (value != m_ColorChannel)
        {
          m_ColorChannel = value;
          NotifyPropertyChange("ColorChannel");
        }
      }
    }

    /// <summary>
    /// Disables inspection of new measurements.
    /// </summary>
    [XmlIgnore]
    public bool DebugDisableInspection { get; set; }

    /// <summary>
    /// Disables creation of new measurements.
    /// </summary>
    [XmlIgnore]
    public bool DebugDisableMeasurement { get; set; }

    /// <summary>
    /// Hide results.
    /// </summary>
    [XmlIgnore]
    public bool DebugHideResults { get; set; }

    /// <summary>
    /// Opens an extra window that shows the gray-value-profile along the measurement line.
    /// </summary>
    [XmlIgnore]
    public bool DebugShowGrayValueProfileInEditor { get; set; }

    /// <summary>
    /// Specifies the kind of image processing used, for finding the subpixel position of an edge.
    /// </summary>
    [Description("Specifies the kind of image processing used, for finding the subpixel position of an edge.")]
    public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod
    {
      get { return m_EdgeDetectionMethod; }
      set
      {
        if (value != m_EdgeDetectionMethod)
        {
          m_EdgeDetectionMethod = value;
          NotifyPropertyChange("EdgeDetectionMethod");
        }
      }
    }

    /// <summary>
    /// Returns whether distance monitoring is enabled or not.
    /// </summary>
    [Description("Returns whether distance monitoring is enabled or not.")]
    public bool Enabled
    {
      get
      {
        if (m_licenseService == null)
        {
          logger.Warn("License service not found!");
        }
        // Three conditions must all hold: a license service is present, it reports distance
        // monitoring as licensed, and measurement is not disabled by the debug flag. Before
        // Initialize this is always false and logs a warning on every read.
        return m_licenseService != null && m_licenseService.IsDistanceMonitoringEnabled() && !DebugDisableMeasurement;
      }
    }

    /// <summary>
    /// Indicates if the gray value evaluation should be done on all or on a pre-defined number of pixels.
    /// </summary>
    public GrayValueProfileEvaluationMode EvaluationMode =>
                      default(GrayValueProfileEvaluationMode);

    /// <summary>
    /// Optionally a filter can be applied to the calculated gray values of the 1D profile.
    /// </summary>
    [Description("Optionally a filter can be applied to the calculated gray values of the 1D profile.")]
    public GrayValueProfileFilterType FilterType
    {
      get { return m_FilterType; }
      set
      {
        if (value != m_FilterType)
        {
          m_FilterType = value;
          NotifyPropertyChange("FilterType");
        }
      }
    }

    /// <summary>
    /// Can be used to scale down an icon in analysis mode (greater than one) or it can be used
    /// to scale it up (less than 1). (Default: 4)
    /// </summary>
    public int IconBasedUpSamplingScaleX
    {
      get { return m_IconBasedUpSamplingScaleX; }
      set
      {
        if (value != m_IconBasedUpSamplingScaleX)
        {
          m_IconBasedUpSamplingScaleX = value;
          NotifyPropertyChange("IconBasedUpSamplingScaleX");
        }
      }
    }

    /// <summary>
    /// Can be used to scale down an icon in analysis mode (greater than one) or it can be used
    /// to scale it up (less than 1). (Default: 4)
    /// </summary>
    public int IconBasedUpSamplingScaleY
    {
      get { return m_IconBasedUpSamplingScaleY; }
      set
      {
        if (value != m_IconBasedUpSamplingScaleY)
        {
          m_IconBasedUpSamplingScaleY = value;
          NotifyPropertyChange("IconBasedUpSamplingScaleY");
        }
      }
    }

    /// <summary>
    /// A flag that indicates whether the object is already initialized.
    /// </summary>
    public bool Initialized
    {
      // Initialization is defined only by the license service being present. If the lookup in
      // Initialize yields null, the object stays uninitialized and the next Initialize call tries
      // again.
      get { return m_licenseService != null; }
    }

    /// <summary>
    /// The initial number of pixels that are allowed for a processing area (= processing area width for a horizontal measurent zone).
    /// </summary>
    [Description("The initial number of pixels that are allowed for a processing area (= processing area width for a horizontal measurent zone).")]
    [Obsolete("Use 'InitialProcessingAreaWidth' instead")]
    public int InitialNumberOfPixelsPerProcessingLine
    {
      get { return m_InitialNumberOfPixelsPerProcessingLine; }
      set
      {
        // Clamped to [5, current maximum]. The maximum is itself clamped below by this value, so
        // the result depends on assignment order. With the default maximum of 20, assigning 50
        // here stores 20 unless the maximum was raised first.
        value = AuxMath.LimitValue(value, MinimumNumberOfPixelsPerProcessingLine, MaximumNumberOfPixelsPerProcessingLine);
        if (value != m_InitialNumberOfPixelsPerProcessingLine)
        {
          m_InitialNumberOfPixelsPerProcessingLine = value;
          NotifyPropertyChange("InitialNumberOfPixelsPerProcessingLine");
        }
      }
    }

    /// <summary>
    /// The initial number of lines that are allowed for a processing area (= processing area height for a horizontal measurent zone).
    /// </summary>
    [Description("The initial number of lines that are allowed for a processing area (= processing area height for a horizontal measurent zone).")]
    [Obsolete("Use 'InitialProcessingAreaHeight' instead.")]
    public int InitialNumberOfProcessingLinesPerMeasurement
    {
      get { return m_InitialNumberOfProcessingLinesPerMeasurement; }
      set
      {
        // Clamped to [1, current maximum lines], with the same order dependency as the pixel
        // count. With the default maximum of 20, a value of 30 becomes 20.
        value = AuxMath.LimitValue(value, MinimumNumberOfProcessingLinesPerMeasurement, MaximumNumberOfProcessingLinesPerMeasurement);
        if (value != m_InitialNumberOfProcessingLinesPerMeasurement)
        {
          m_InitialNumberOfProcessingLinesPerMeasurement = value;
          NotifyPropertyChange("InitialNumberOfProcessingLinesPerMeasurement");
        }
      }
    }

    /// <summary>
    /// Not serialized. This is an alias whose value is stored once, under the obsolete property
    /// name, and it goes through that property's clamping.
    /// </summary>
    [XmlIgnore]
    public int InitialProcessingAreaHeight { get => InitialNumberOfProcessingLinesPerMeasurement; set => InitialNumberOfProcessingLinesPerMeasurement = value; }

    /// <summary>
    /// Not serialized. This is an alias for the obsolete pixel count, so the value is stored and
    /// clamped there.
    /// </summary>
    [XmlIgnore]
    public int InitialProcessingAreaWidth { get => InitialNumberOfPixelsPerProcessingLine; set => InitialNumberOfPixelsPerProcessingLine = value; }

    /// <summary>
    /// The maximum number of pixels that are allowed for a processing area (= processing area width for a horizontal measurent zone).
    /// </summary>
    [Description("The maximum number of pixels that are allowed for a processing area (= processing area width for a horizontal measurent zone).")]
    public int MaximumNumberOfPixelsPerProcessingLine
    {
      get { return m_MaximumNumberOfPixelsPerProcessingLine; }
      set
      {
        // The lower bound is the current initial width, so the maximum can never fall below it.
        // The upper bound is 1000.
        value = AuxMath.LimitValue(value, m_InitialNumberOfPixelsPerProcessingLine, 1000);
        if (value != m_MaximumNumberOfPixelsPerProcessingLine)
        {
          m_MaximumNumberOfPixelsPerProcessingLine = value;
          NotifyPropertyChange("MaximumNumberOfPixelsPerProcessingLine");
        }
      }
    }

    /// <summary>
    /// The maximum number of lines that are allowed for a processing area (= processing area height for a horizontal measurent zone).
    /// </summary>
    [Description("The maximum number of lines that are allowed for a processing area (= processing area height for a horizontal measurent zone).")]
    public int MaximumNumberOfProcessingLinesPerMeasurement
    {
      get { return m_MaximumNumberOfProcessingLinesPerMeasurement; }
      set
      {
        // The lower bound is the current initial line count and the upper bound is 1000. Lowering
        // the initial value later does not shrink this maximum.
        value = AuxMath.LimitValue(value, m_InitialNumberOfProcessingLinesPerMeasurement, 1000);
        if (value != m_MaximumNumberOfProcessingLinesPerMeasurement)

        {
          m_MaximumNumberOfProcessingLinesPerMeasurement = value;
          NotifyPropertyChange("MaximumNumberOfProcessingLinesPerMeasurement");
        }
      }
    }

    /// <summary>
    /// The maximum number of distance monitoring zones allowed.
    /// The number of processing areas (reticles) per zone is not relevant.
    /// </summary>
    [Description("The maximum number of distance monitoring zones allowed. The number of processing areas (reticles) per zone is not relevant.")]
    public int MaximumNumberOfZonesAllowed
    {
      get { return m_MaximumNumberOfZonesAllowed; }
      set
      {
        // Clamped to 0..100. Zero is accepted.
        value = AuxMath.LimitValue(value, 0, 100);
        if (value != m_MaximumNumberOfZonesAllowed)
        {
          m_MaximumNumberOfZonesAllowed = value;
          NotifyPropertyChange("MaximumNumberOfZonesAllowed");
        }
      }
    }

    /// <summary>
    /// The minimum number of pixels that are allowed for a processing area (= processing area width for a horizontal measurent zone).
    /// </summary>
    int IGrayValueProfileSettings.MinimumNumberOfPixelsPerProcessingLine
    {
      get { return MinimumNumberOfPixelsPerProcessingLine; }
    }

    /// <summary>
    /// The difference in gray values that at least must be reached from the current to the previous pixel,
    /// so that the pixel still is rated as an edge pixel.
    /// </summary>
    [Description("The difference in gray values that at least must be reached from the current to the previous pixel, so that the pixel still is rated as an edge pixel.")]
    public int MinimumGradientPerEdgePixel
    {
      get { return m_MinimumGradientPerEdgePixel; }
      set
      {
        // Clamped to 1..20, so a gradient of zero can never be configured.
        value = AuxMath.LimitValue(value, 1, 20);
        if (value != m_MinimumGradientPerEdgePixel)
        {
          m_MinimumGradientPerEdgePixel = value;
          NotifyPropertyChange("MinimumGradientPerEdgePixel");
        }
      }
    }

    /// <summary>
    /// Converts transparency in percent to an alpha byte; the cast truncates. 0 gives 255 (opaque),
    /// 75 gives (1 - 0.75) * 255 = 63.75, stored as 63, and 100 gives 0.
    /// </summary>
    public byte ProcessingAreaAlpha => (byte)((1 - ProcessingAreaTransparency / 100.0) * 255);

    /// <summary>
    /// Derived on every read from the stored name. Color.FromName does not throw for a name it does
    /// not know; it returns a color that is not a known color.
    /// </summary>
    public Color ProcessingAreaColor => Color.FromName(ProcessingAreaColorName);

    /// <summary>
    /// Specifies the name of the color in which the processing area inside the reticle of a measurement zone should be displayed.
    /// </summary>
    [Description("Specifies the name of the color in which the processing area inside the reticle of a measurement zone should be displayed.")]
    public string ProcessingAreaColorName
    {
      get { return m_ProcessingAreaColorName; }
      set
      {
        if (value != m_ProcessingAreaColorName)
        {
          m_ProcessingAreaColorName = value;
          // ProcessingAreaColor has no setter and no notification of its own, so listeners learn
          // of its change only through this second notification.
          NotifyPropertyChange();
          NotifyPropertyChange("ProcessingAreaColor");
        }
      }
    }

    /// <summary>
    /// Specifies the grade of transperancy of a processing area in a range from 0 to 100,
    /// where the value '0' means that the area is displayed fully opaque and the value '100'
    /// means that the processing are is not visible at all.
    /// </summary>
    [Description(" Specifies the grade of transperancy of a processing area in a range from 0 to 100, where the value '0' means that the area is displayed fully opaque" +
                          " and the value '100' means that the processing are is not visible at all.")]
    public int ProcessingAreaTransparency
    {
      get { return m_ProcessingAreaTransparency; }
      set
      {
        value = AuxMath.LimitValue(value, 0, 100);
        if (value != m_ProcessingAreaTransparency)
        {
          m_ProcessingAreaTransparency = value;
          NotifyPropertyChange();
          // ProcessingAreaAlpha is computed from this value, so it is announced here as well.
          NotifyPropertyChange("ProcessingAreaAlpha");
        }
      }
    }

    /// <summary>
    /// Specifies how many of the entries concerning the measurements that were inside the given
    /// tolerance will be output to the result file.
    /// </summary>
    [Description("Specifies how many of the entries concerning the measurements that were inside the given tolerance will be output to the result file.")]
    public InspectionResultFileEntryFrequency ProtocolEntryFrequency
    {
      get { return m_ProtocolEntryFrequency; }
      set
      {
        if (value != m_ProtocolEntryFrequency)
        {
          m_ProtocolEntryFrequency = value;
          NotifyPropertyChange("ProtocolEntryFrequency");
        }
      }
    }

    /// <summary>
    /// Specifies how many measurements should be skipped between two measurements.
    /// This can be set to a value higher than zero, in case of a performance critical installation.
    /// </summary>
    [Description("Specifies how many measurements should be skipped between two measurements. This can be set to a value higher than zero, in case of a performance critical installation.")]
    public int SkipMeasurements
    {
      get { return m_SkipMeasurements; }
      set
      {
        // No range check is applied, so negative values are stored as given.
        if (value != m_SkipMeasurements)
        {
          m_SkipMeasurements = value;
          NotifyPropertyChange("SkipMeasurements");
        }
      }
    }

    /// <summary>
    /// Returns the corresponding gray value profile setting type.
    /// </summary>
    public IEnumerable<SettingsType> Types { get { return new[] { SettingsType.DistanceMonitoring }; } }

    #endregion public properties

    #region public methods

    /// <summary>
    /// Clone object.
    /// </summary>
    /// <returns></returns>
    public object Clone()
    {
      // The clone is a detached copy, so later changes to this instance are not reflected in it.
      CloneableDistanceMonitoringSettings cloneSettings = new();
      // The clone type declares the debug flags too, so values the XML storage ignores can still
      // appear on the copy.
      this.AssignFromOther(cloneSettings);
      return cloneSettings;
    }

    #endregion public methods

    #region public methods

    /// <summary>
    /// Function to initialize settings. Needed for distance monitoring settings object, because re-licensing
    /// during runtime, results in re-initalizing the license service.
    /// </summary>
    public void Initialize()
    {
      // A service that is already found is kept, so repeated calls do not replace it.
      if (Initialized)
      {
        return;
      }
      // The cast yields null if the registry holds no ILicenseService under this key. Initialized
      // then stays false and Enabled stays false.
      m_licenseService = ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;
    }

    #endregion public methods
  }
}
