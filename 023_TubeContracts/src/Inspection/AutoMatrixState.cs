namespace TubeContracts.Inspection
{
    /// <summary>
    /// Steps follow the order declared, and Done is the last one.
    /// </summary>
    public enum AutoMatrixState
    {
        RunningAutomatrix,
        RunningLabelTop,
        Done
    }
}
