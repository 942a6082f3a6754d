namespace TubeContracts.Inspection
{
    /// <summary>
    /// The defects of all repeats of a roll, as the roll-map views read them.
    /// </summary>
    public interface IDefectsInfo
    {
        /// <summary>A bit per lane (of <paramref name="laneCount"/>) that was disabled at repeat <paramref name="repeat"/>.</summary>
        uint GetDisabledLanesMask(int repeat, int laneCount);
    }
}
