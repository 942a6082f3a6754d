namespace TubeContracts.Enums
{
    /// <summary>
    /// Kind of message an InteractionWindow shows; it is named in the window's title. Declared in
    /// this assembly because TubeWpfControls cannot reference the program that holds the other
    /// TubeContracts types.
    /// </summary>
    public enum InteractionWindowStatus
    {
        Default = 0,
        None,
        Info,
        Warning,
        Smart,
    }
}
