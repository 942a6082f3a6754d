/*
 * ServiceType gives each service kind an explicit number from 0 to 57; IService exposes that kind,
 * and IInitializableService adds an Initialized flag and an Initialize method.
 */
namespace TubeContracts.Infrastructure;

public enum ServiceType
{
    /// <summary>
    /// Every member has a written-out value, so adding or reordering names leaves existing numbers
    /// unchanged; the next unused number is 58.
    /// </summary>
    Application = 0,
    AsyncEventQueue = 1,
    Barcode = 2,
    CameraInfo = 3,
    CameraStatus = 4,
    CermService = 5,
    DefectCategoryFilter = 6,
    DefectFile = 7,
    DefectQueue = 8,
    DeltaE = 9,
    DeviceLoader = 10,
    Distortion = 11,
    DistortionUI = 12,
    EnhancedZoneInspection = 13,
    GlowManager = 14,
    Inspection = 15,
    IOControl = 16,
    Job = 17,
    Lane = 18,
    Library = 19,
    License = 20,
    MeasureLane = 21,
    MVVM = 22,
    NextRollTicket = 23,
    NumberRecognition = 24,
    Order = 25,
    PdfReport = 26,
    PerformanceMonitoring = 27,
    Pharma = 28,
    QLinkConnect = 29,
    QLinkProduction = 30,
    QLinkRewinder = 31,
    QLinkRoll = 32,
    QLinkRollTicketSource = 33,
    QLinkSignals = 34,
    ReferenceValidation = 35,
    RollCounter = 36,
    SerialNumber = 37,
    Settings = 38,
    SettingsLogger = 39,
    SignalConfigurator = 40,
    SignalOutput = 41,
    SignalQueue = 42,
    SnapshotLane = 43,
    Statistics = 44,
    StatusMessage = 45,
    Storage = 46,
    TicketArchiver = 47,
    UserControlScale = 48,
    UserIOConversion = 49,
    WaitScreen = 50,
    WasteRemovalDetection = 51,
    ReferenceImage = 52,
    VDPDatabase = 53,
    HotFolderMaster = 54,
    ZoneMap = 55,
    Replacement = 56,
    RollTicket = 57,
}

public interface IService
{
    ServiceType ServiceType { get; }
}

/// <summary>
/// Derives from IService, so every initializable service also reports its ServiceType.
/// </summary>
public interface IInitializableService : IService
{
    bool Initialized { get; }

    void Initialize();
}
