/*
 * Bit flags for signal kinds; most members are single bits from 0x01 to 0x80000, but the QLink
 * defect and waste signals combine the QLink bit with extra bits. The long run of names at the end
 * reuses existing values, so those are aliases, not new signals.
 */
using System;

namespace TubeContracts.Enums;

[Flags]
public enum SignalTypes
{
    None = 0,
    QLink = 0x01,
    Inspection = 0x02,
    DistanceMonitoring = 0x04,
    /// <summary>
    /// QLinkDefect is 9, both the 0x08 and QLink bits, so HasFlag(QLink) is true for it, while a
    /// plain QLink value fails HasFlag(QLinkDefect).
    /// </summary>
    QLinkDefect = 0x08 | QLink, // 9
    QLinkWaste = 0x10 | QLink, // 17
    QLinkWasteStart = 0x20 | 0x10 | QLink, // 49
    QLinkWasteStop = 0x40 | 0x10 | QLink, // 81
    RepeatCounter = 0x80,
    RewindedPharma = 0x100,
    DeltaE = 0x200,
    Numbering = 0x400,
    Barcode = 0x800,
    ClearQueue = 0x1000,
    Calibration = 0x2000,

    /// <summary>
    /// Because it equals 0x10, any value holding QLinkWaste, QLinkWasteStart or QLinkWasteStop also
    /// passes HasFlag(WrongTuber).
    /// </summary>
    WrongTuber = 0x10, // the waste bit of QLinkWaste
    InspectionForced = 0x4000,
    RewindPosition = 0x8000,
    WastePosition = 0x10000,
    InspectionActiveIfNotProcessible = 0x20000,
    RepeatStop = 0x40000,
    RequestInspectionSequenceReset = 0x80000,

    // Other names callers use for the same signals.
    Undefined = None,
    Unknown = None,
    Defect = Inspection,
    TextureDefect = Inspection,
    SevereFlagged = Inspection,
    MeasuringSignal = DistanceMonitoring,
    HoleFlagged = DistanceMonitoring,
    ObjectFlagged = DeltaE,
    DirtFlagged = Barcode,
    LaminationFlagged = Numbering,
    QueueCleared = ClearQueue,
    /// <summary>
    /// DefectFound, TubeNotFound and HmaErrorCode all equal QLink (1), so a received value of 1
    /// cannot tell these apart.
    /// </summary>
    DefectFound = QLink,
    TubeNotFound = QLink,
    AutoWasteSignal = QLinkWaste,
    StopAndWaste = QLinkWasteStart,
    ResumeInspection = QLinkWasteStop,
    MissingColors = Inspection,
    Tolerance = DistanceMonitoring,
    Measurement = DistanceMonitoring,
    BaseColourDev = DeltaE,
    A1LateralControl = Barcode,
    TyveekIdentification = Numbering,
    NumberRecognition = Numbering,
    HmaErrorCode = QLink,
}
