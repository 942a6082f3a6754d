namespace TubeContracts.Enums;

public enum SourceKind
{
    /// <summary>
    /// Explicit values keep stored data stable when members are reordered.
    /// </summary>
    Archive = 0,
    Press = 1,
    Rewinder = 2,
}
