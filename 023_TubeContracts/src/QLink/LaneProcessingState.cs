namespace TubeContracts.QLink
{
    /// <summary>
    /// What happens to a lane of a roll: processed, wasted, its defects ignored, or left out.
    /// </summary>
    public enum LaneProcessingState
    {
        Processing = 0,
        Waste,
        IgnoreOverride,
        Inhibited,
        Ready,
    }
}
