using System;
using System.Xml.Serialization;

namespace TubeContracts.Enums;

//sync to enum MeasurementState
[Flags]
public enum MeasurementFailure
{
    /// <summary>
    /// Flags; zero means success with no failure bits set.
    /// </summary>
    Success = 0,
    NoFailure = Success,
    NoError = Success,
    Ok = Success,
    none = Success,

    //Old error types deprecated now due to usage of MeasurementState instead (introduced to differ between Soft- and Hardfails)
    [XmlIgnore]
    OutOfToleranceOld           = 1,
    /// <summary>
    /// The old values share bits with each other, e.g. EdgesNotFoundOld = 1 | 2, so they do not
    /// work as flags.
    /// </summary>
    [XmlIgnore]
    PartnerEdgesNotFoundOld     = 2,
    [XmlIgnore]
    EdgesNotFoundOld            = 3,
    [XmlIgnore]
    IncompleteOld               = 4,
    [XmlIgnore]
    IconBasedRegistrationFailedOld = 5,
    [XmlIgnore]
    IconBasedRegistrationQualityTooBadOld = 6,

    //New error types
    OutOfTolerance              = 1 << 3, //sync to Enums.MeasurementState
    /// <summary>
    /// Each new failure has its own bit from bit 3 up, clear of the old 1 to 6 range.
    /// </summary>
    PartnerEdgesNotFound        = 1 << 4, //sync to Enums.MeasurementState
    EdgesNotFound               = 1 << 5, //sync to Enums.MeasurementState
    Incomplete                  = 1 << 6, //sync to Enums.MeasurementState
    IconBasedRegistrationFailed = 1 << 7, //sync to Enums.MeasurementState
    IconBasedRegistrationQualityTooBad = 1 << 8, //sync to Enums.MeasurementState
    ToleranceExceeded = OutOfTolerance,
    IconBasedRegistrationQualityFailed = IconBasedRegistrationQualityTooBad,
    FailureOnlyLabel = EdgesNotFound,
    FailureOnlyPartner = PartnerEdgesNotFound,
    LaneFindingFailed = 1 << 9,
    MeasurementNotYetPerformed = 1 << 10,

    /// <summary>
    /// Severity bits match the same positions as in MeasurementState and NumberRecognitionErrorId.
    /// </summary>
    SEVERITY_MINOR = 1 << 25, //sync to TubeContracts.Enums.MeasurementState
    SEVERITY_MAJOR = 1 << 26, //sync to TubeContracts.Enums.MeasurementState
    SEVERITY_CRITICAL = 1 << 27, //sync to TubeContracts.Enums.MeasurementState

    /// <summary>
    /// ANY_DEFECT is a test mask only and is not written to XML.
    /// </summary>
    [XmlIgnore]
    ANY_DEFECT = OutOfTolerance | PartnerEdgesNotFound | EdgesNotFound | Incomplete | IconBasedRegistrationFailed | IconBasedRegistrationQualityTooBad | SEVERITY_MINOR | SEVERITY_MAJOR | SEVERITY_CRITICAL
}

/// <summary>
/// Direction of a measurement.
/// </summary>
public enum MeasurementOrientation
{
    Vertical,
    Horizontal,
}
