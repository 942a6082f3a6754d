namespace TubeContracts.Enums;

/// <summary>
/// Icon is a third state next to visible and hidden.
/// </summary>
public enum ResultWindowState
{
    Hidden,
    Visible,
    Icon
}
