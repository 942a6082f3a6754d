namespace TubeContracts.Inspection
{
  using System;

  /// <summary>
  /// Determines which relevance does the defect have for defect viewing.
  /// </summary>
  [Flags]
  public enum InspectionDefectType : short
  {
    /// <summary>
    /// Flag values may be combined. FeatureDefectMask groups the measurement, DeltaE, barcode and
    /// OCR defects, but not InspectionDefect.
    /// </summary>
    NoDefect = 0,
    InspectionDefect = 1,
    MeasurementDefect = 1 << 1,
    DeltaEDefect = 1 << 2,
    BarcodeDefect = 1 << 3,
    OCRDefect = 1 << 4,
    QLink = 1 << 5,
    SkipViewing = 1 << 6,
    Unknown = 1 << 7,
    FeatureDefectMask = MeasurementDefect | DeltaEDefect | BarcodeDefect | OCRDefect,

    /// <summary>
    /// The image data of the defect is not available.
    /// </summary>
    UnavailableData = 1 << 8,

    /// <summary>
    /// The repeat was skipped and not inspected.
    /// </summary>
    NotInspected = 1 << 9,

    /// <summary>
    /// A splice passed; the defect queue does not count it as rewound.
    /// </summary>
    Splice = 1 << 10,

    /// <summary>
    /// Found by the fast web auto-waste check.
    /// </summary>
    WebInspection = 1 << 11,

    // Other names callers use for the same flags.
    NoError = NoDefect,
    None = NoDefect,
    OK = NoDefect,
    MissingDetection = InspectionDefect,
    Measurement = MeasurementDefect,
    MeasurementError = MeasurementDefect,
    Distance = MeasurementDefect,
    DistanceMonitoring = MeasurementDefect,
    ColorDeviation = DeltaEDefect,
    DeltaE = DeltaEDefect,
    DeltaEError = DeltaEDefect,
    UnreadableCode = BarcodeDefect,
    Barcode = BarcodeDefect,
    BarcodeError = BarcodeDefect,
    VariableData = OCRDefect,
    OCR = OCRDefect,
    NumberRecognition = OCRDefect,
    NumberRecognitionError = OCRDefect,
    CylinderDetection = QLink,
    Undefined = Unknown,
    MissingData = UnavailableData,
    ShowNoRect = SkipViewing,
    NotLane = FeatureDefectMask,

    // The defect inspection (blobs of the lanes) under the names callers use.
    Blob = InspectionDefect,
    Result = InspectionDefect,
    Print = InspectionDefect,
    Lane = InspectionDefect,
    Macro = InspectionDefect,
    StrobeCam = InspectionDefect,
    ProcessGrabberRules = InspectionDefect,
    BrilatoInspection = InspectionDefect,
    CoarseInspection = InspectionDefect,
    SevereDefect = InspectionDefect,

    // The feature defects under the names the rewinder signals and the zone colours use.
    Hole = MeasurementDefect,
    EagleScan = MeasurementDefect,
    Object = DeltaEDefect,
    Pooling = DeltaEDefect,
    Color = DeltaEDefect,
    Dirt = BarcodeDefect,
    InnerSphere = BarcodeDefect,
    Lamination = OCRDefect,
    OuterSphere = OCRDefect,
  }
}
