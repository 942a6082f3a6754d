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
}
