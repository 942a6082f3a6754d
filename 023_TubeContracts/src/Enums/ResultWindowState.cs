namespace TubeContracts.Enums;

/// <summary>
/// Icon is a third state next to visible and hidden.
/// </summary>
public enum ResultWindowState
{
    Hidden,
    Visible,
    Icon,
    /// <summary>Shown but no longer updated (FeatureControl: the window state is kept when the inspection is switched on again).</summary>
    frozen,
    /// <summary>The names FeatureControl uses: the results are shown while inspecting, hidden once it stops.</summary>
    active = Visible,
    closed = Hidden
}
