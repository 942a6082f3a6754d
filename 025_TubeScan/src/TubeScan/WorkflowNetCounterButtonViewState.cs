namespace TubeScan
{
    /// <summary>What the main window's workflow counter button shows.</summary>
    public enum WorkflowNetCounterButtonViewState
    {
        ShowNetCounter
    }
}
