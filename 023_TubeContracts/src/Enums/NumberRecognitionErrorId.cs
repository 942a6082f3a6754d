using System;
using System.Xml.Serialization;

namespace TubeContracts.Enums;

[Flags]
public enum NumberRecognitionErrorId
{
    /// <summary>
    /// Flags enum: several ids can be combined in one result, so test bits with HasFlag rather than
    /// equality.
    /// </summary>
    NoError = 0,
    NotFound = 1,          //Delivered when no strings match the instructions from t_Data.
    Timeout = 2,           //Delivered when No valid strings could be recognized in the specified time.
    Unknown = 0b_1000_0000,//For error ids that are no part of TubeContracts.Enums.NumberRecognitionErrorId. e.g. bad_alloc
    NumberConversionFailed = 0b_01_0000_0000, // NumberRecognitionResult.Text contains chars that are not digits.
    EvaluationFailed = 0b_10_0000_0000, // Positions of characters in the recognized string does not match TubeContracts.Inspection.t_Data.
    UnsupportedZoneType = 0b_1000_0000_0000,
    MissingData = 0b_1_0000_0000_0000,
    NullNumberRecognition = 0b_10_0000_0000_0000, // No number recognition is available.
    Ok = NoError,
    NoDefects = NoError,

    /// <summary>
    /// Severity bits sit at the same positions as in MeasurementState so the values can be compared
    /// bit for bit; keep them aligned.
    /// </summary>
    SEVERITY_MINOR = 1 << 25, //sync to TubeContracts.Enums.MeasurementState
    SEVERITY_MAJOR = 1 << 26, //sync to TubeContracts.Enums.MeasurementState
    SEVERITY_CRITICAL = 1 << 27, //sync to TubeContracts.Enums.MeasurementState

    /// <summary>
    /// ANY_DEFECT is every bit except NoError; it is not written to XML because it is only a test
    /// mask.
    /// </summary>
    [XmlIgnore]
    ANY_DEFECT = NotFound | Timeout | Unknown | NumberConversionFailed | EvaluationFailed | UnsupportedZoneType | MissingData | SEVERITY_MINOR | SEVERITY_MAJOR | SEVERITY_CRITICAL
}
