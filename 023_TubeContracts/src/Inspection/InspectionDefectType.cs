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

    // Other names callers use for the same flags (PLAN §3).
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
  }
}
