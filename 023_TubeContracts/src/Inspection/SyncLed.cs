namespace TubeContracts.Inspection
{
    /// <summary>The colour of the sync LED indicator of the main window.</summary>
    public enum SyncLed
    {
        Green
    }
}
