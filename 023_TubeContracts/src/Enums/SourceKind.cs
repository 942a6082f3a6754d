namespace TubeContracts.Enums;

public enum SourceKind
{
    /// <summary>
    /// Explicit values keep stored data stable when members are reordered.
    /// </summary>
    Archive = 0,
    Press = 1,
    Rewinder = 2,
    File = 3,
    DbQuery = 4,

    // Other names callers use for the same kinds.
    ConnectedPress = Press,
    LocalOrder = Press,
    Rewind = Rewinder,
    Editor = Archive,
}
