namespace TubeContracts.Enums
{
    /// <summary>
    /// Called when a popup message closes, with whether the user chose not to see it again.
    /// </summary>
    public delegate void MessageDisabled(bool disabled);
}
