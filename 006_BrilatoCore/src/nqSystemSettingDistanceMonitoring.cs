using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Xml.Serialization;
using AuxiliaryFunctions;
using JalbeNix.ServiceRegistry;
using static JalbeNix.ServiceRegistry.ServiceExtensions;
using NLog;
using TubeContracts.Enums;
using System.ComponentModel;
using TubeContracts.Configuration;


namespace Brilato.Core
{
  /// <summary>
  /// Kept in the database rather than the config file; the old file name is recorded in the
  /// attribute.
  /// </summary>
  [StoreIn(StoreIn.Database)] // do NOT serialize in the config file. store the bulk of data in the database
  [ObsoleteFileNameAttribute("Core_DistanceMonitoringSettings_nqSystemSettingDistanceMonitoring.xml")]
  public class nqSystemSettingDistanceMonitoring : IInitializableSettings
   , IDistanceMonitoringSettings
  {
    public const int MinimumNumberOfPixelsPerProcessingLine = 5;
    public const int MinimumNumberOfProcessingLinesPerMeasurement = 1;
    private int initialNumberOfPixelsPerProcessingLine = 20;
    private int initialNumberOfProcessingLinesPerMeasurement = 20;
    private int minimumGradientPerEdgePixel = 5;
    private int maximumNumberOfZonesAllowed = 8;
    private int maximumNumberOfPixelsPerProcessingLine = 20;
    private int maximumNumberOfProcessingLinesPerMeasurement = 20;
    private int processingAreaTransparency = 75;
    private InspectionResultFileEntryFrequency entryFrequency = InspectionResultFileEntryFrequency.Off;

    private static Logger logger = LogManager.GetCurrentClassLogger();

    public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

    public System.Collections.Generic.IEnumerable<SettingsType> Types
    {
      get { return new SettingsType[] { SettingsType.Mechanics }; }

    }
    public int MaximumNumberOfZonesAllowed
    {
      get { return maximumNumberOfZonesAllowed; }
      set
      {
        // Clamped to 0..100.
        maximumNumberOfZonesAllowed = AuxMath.LimitValue(value, 0, 100); //  (4 zones default and +4 additional zone licences)
      }
    }

    public int MaximumNumberOfPixelsPerProcessingLine
    {
      get { return maximumNumberOfPixelsPerProcessingLine; }
      set
      {
        // The lower bound is the current initial width, so set the initial value before the
        // maximum; a maximum below it is raised to it.
        maximumNumberOfPixelsPerProcessingLine = AuxMath.LimitValue(value, initialNumberOfPixelsPerProcessingLine, 1000); // times xx if upsampling is on/necessary eg. camera distance too close too object where sensor can scan only a limited FOV at a time
      }
    }
    /// <summary>
    /// Parameter denoting the initial value for the number of pixels in the ruler (width of the projected image) of a single processing line.
    /// This is defindes the width of the core analysis region first time the its applied. Variables to obtain the initial number of pixels 
    /// </summary>
    [Obsolete("Use 'InitialProcessingAreaWidth' instead")]
    public int InitialNumberOfPixelsPerProcessingLine
    {
      get { return initialNumberOfPixelsPerProcessingLine; }
      set
      {
        // Clamped between 5 and the current maximum; with default maximum 20, a value of 50 is
        // stored as 20.
        initialNumberOfPixelsPerProcessingLine = AuxMath.LimitValue(value, MinimumNumberOfPixelsPerProcessingLine, maximumNumberOfPixelsPerProcessingLine);
      }
    }

    /// <summary>
    /// Parameter denoting the initial value for the number of projected image lines that one given inspection measurement should have. This is defindes the height of the core analysis region
    /// first time the its applied.
    /// </summary>
    [Obsolete("Use 'InitialProcessingAreaHeight' instead.")]
    public int InitialNumberOfProcessingLinesPerMeasurement
    {
      get { return initialNumberOfProcessingLinesPerMeasurement; }
      set
      {
        // Clamped between 1 and the current maximum lines per measurement.
        initialNumberOfProcessingLinesPerMeasurement = AuxMath.LimitValue(value, MinimumNumberOfProcessingLinesPerMeasurement, maximumNumberOfProcessingLinesPerMeasurement);
      }
    }

    public int MaximumNumberOfProcessingLinesPerMeasurement
    {
      get { return maximumNumberOfProcessingLinesPerMeasurement; }
      set
      {
        // Lower bound is the current initial height, so the two limits keep initial <= maximum in
        // whichever order they are set.
        maximumNumberOfProcessingLinesPerMeasurement = AuxMath.LimitValue(value, initialNumberOfProcessingLinesPerMeasurement, 1000); // times xx if upsampling is on/necessary eg. camera distance too close too object where sensor can scan only a limited FOV at a time
      }
    }

    /// <summary>
    /// Parameter denoting the Minimum Gradient (= max(diff(GrayValue)).
    /// </summary>
    public int MinimumGradientPerEdgePixel
    {
      get { return minimumGradientPerEdgePixel; }
      set
      {
        // Clamped to 1..20.
        minimumGradientPerEdgePixel = AuxMath.LimitValue(value, 1, 20);
      }
    }

    /// <summary>
    /// parameter to pad the inspection area to get desired pipe and background contrast for distinct edge detection
    /// </summary>
    public int ProcessingAreaTransparency
    {
      get { return processingAreaTransparency; }
      set
      {
        // Percent from 0 (opaque) to 100 (fully transparent); used by ProcessingAreaAlpha.
        processingAreaTransparency = AuxMath.LimitValue(value, 0, 100);
      }
    }

    public InspectionResultFileEntryFrequency ProtocolEntryFrequency
    {
      get { return entryFrequency; }
      set { entryFrequency = value; }
    }


    /// <summary>
    /// Requires Initialize to have found the license service, a valid license, and
    /// DebugDisableMeasurement off; logs a warning on every read while the service is missing.
    /// </summary>
    public bool Enabled
    {
      get
      {
        if (m_licenseService == null)
          logger.Warn("License service not found!");

        return m_licenseService != null && m_licenseService.IsDistanceMonitoringEnabled() && !DebugDisableMeasurement;
      }
    }
    /// <summary>
    /// parameter to show the selected color of the inspection area
    /// </summary>
    public Color ProcessingAreaColor
    {
      // An unknown name gives a colour with all components zero rather than an exception.
      get { return Color.FromName(ProcessingAreaColorName); }
    }

    /// <summary>
    /// parameter to show the transparency of the inspection area rectangle in the overview and inspection mode
    /// </summary>
    public byte ProcessingAreaAlpha
    {
      // Transparency inverted to alpha: 75 gives (1 - 0.75) * 255 = 63 after truncation; 0 gives
      // 255.
      get { return (byte)((1.0 - (processingAreaTransparency / 100.0)) * 255); }
    }


    /// <summary>
    /// The debug switches are runtime-only and are not serialized.
    /// </summary>
    [XmlIgnore]
    public bool DebugHideResults { get; set; }

    [XmlIgnore]
    public bool DebugDisableMeasurement { get; set; }

    [XmlIgnore]
    public bool DebugDisableInspection { get; set; }

    [XmlIgnore]
    public bool DebugShowGrayValueProfileInEditor { get; set; }

    /// <summary>
    /// XmlIgnore because the value is already serialized through the obsolete InitialNumber...
    /// properties it forwards to.
    /// </summary>
    [XmlIgnore]
    public int InitialProcessingAreaWidth
    {
      get { return InitialNumberOfPixelsPerProcessingLine; }
      set { InitialNumberOfPixelsPerProcessingLine = value; }
    }

    [XmlIgnore]
    public int InitialProcessingAreaHeight
    {
      get { return InitialNumberOfProcessingLinesPerMeasurement; }
      set { InitialNumberOfProcessingLinesPerMeasurement = value; }
    }

    public GrayValueProfileChannelIndex ColorChannel { get; set; } = GrayValueProfileChannelIndex.Gray;
    /// <summary>
    /// Throws on any read; callers must not query these members on this class.
    /// </summary>
    public GrayValueProfileEvaluationMode EvaluationMode => throw new NotSupportedException();
    public GrayValueProfileFilterType FilterType { get; set; } = GrayValueProfileFilterType.NoFilter;
    public GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; set; } = GrayValueProfilePreciseEdgeDetectionMethod.LocalMaximumOfGradient;
    int IGrayValueProfileSettings.MinimumNumberOfPixelsPerProcessingLine => throw new NotSupportedException();

    //IEdgeDetectionSettings
    public string ProcessingAreaColorName { get; set; } = Color.Violet.Name;
    //IDistanceMonitoringSettings

    public int SkipMeasurements { get; set; } = 0;
    public int IconBasedUpSamplingScaleX { get; set; } = 4;
    public int IconBasedUpSamplingScaleY { get; set; } = 4;


    /// <summary>
    /// Initialized only reflects whether the license service was found; Initialize can be called
    /// again until it is.
    /// </summary>
    public bool Initialized => m_licenseService != null;

    /// <summary>
    /// Maxima are copied before the initial values so the clamps accept the source's initial
    /// values; the initial values are assigned twice, once through the new names and once through
    /// the obsolete ones. Other types are ignored.
    /// </summary>
    public void Assign(object src)
    {
      if (src is nqSystemSettingDistanceMonitoring other)
      {
        this.ColorChannel = other.ColorChannel;
        this.EdgeDetectionMethod = other.EdgeDetectionMethod;
        this.FilterType = other.FilterType;
        this.IconBasedUpSamplingScaleX = other.IconBasedUpSamplingScaleX;
        this.IconBasedUpSamplingScaleY = other.IconBasedUpSamplingScaleY;
        this.InitialProcessingAreaHeight = other.InitialProcessingAreaHeight;
        this.InitialProcessingAreaWidth = other.InitialProcessingAreaWidth;
        this.MaximumNumberOfPixelsPerProcessingLine = other.MaximumNumberOfPixelsPerProcessingLine;
        this.MaximumNumberOfProcessingLinesPerMeasurement = other.MaximumNumberOfProcessingLinesPerMeasurement;
        this.MaximumNumberOfZonesAllowed = other.MaximumNumberOfZonesAllowed;
        this.MinimumGradientPerEdgePixel = other.MinimumGradientPerEdgePixel;
        this.InitialNumberOfPixelsPerProcessingLine = other.InitialNumberOfPixelsPerProcessingLine;
        this.InitialNumberOfProcessingLinesPerMeasurement = other.InitialNumberOfProcessingLinesPerMeasurement;
        this.SkipMeasurements = other.SkipMeasurements;
        this.ProtocolEntryFrequency = other.ProtocolEntryFrequency;
        this.ProcessingAreaTransparency = other.ProcessingAreaTransparency;
        this.ProcessingAreaColorName = other.ProcessingAreaColorName;
      }
    }

    private ILicenseService m_licenseService;

    /// <summary>
    /// Does nothing once a license service has been obtained; if none is registered it stays null
    /// and a later call retries.
    /// </summary>
    public void Initialize()
    {
      if (Initialized)
        return;// already initialized

      m_licenseService = ServiceExtensions.Services[ServiceType.LicenseService] as ILicenseService;
    }

  }
}
