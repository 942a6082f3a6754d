using System;

namespace TubeContracts.Enums;

/// <summary>
/// Flags enum: states combine, e.g. Waste | Start = 6.
/// </summary>
[Flags]
public enum WasteState
{
    None =               0,

    Error =              0b_1,

    Waste =              0b_10,

    Start =              0b_100,

    Sample =             0b_1000,

    Stop =               0b_1_0000,

    SampleComing =       0b_10_0000,

    // The auto-waste states the repeat inspection and the roll-map writer use: each its
    // own bit above the ones above (Start stays 4; the web waste is IsWebWaste).
    TodBottom =          1 << 6,
    IsExternal =         1 << 7,
    IsRelease =          1 << 8,
    IsWebWaste =         1 << 9,
    InformationSent =    1 << 10,
    WasteIn =            1 << 11,
    WasteOut =           1 << 12,
    WebWasteState =      1 << 13,
    AllLanesWasteState = 1 << 14,
    DefectDetected =     1 << 15,
    SkippedInspection =  1 << 16,
}
