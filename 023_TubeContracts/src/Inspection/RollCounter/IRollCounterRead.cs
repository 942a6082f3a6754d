namespace TubeContracts.Inspection.RollCounter
{
    /// <summary>
    /// The number of the roll the roll counter counts.
    /// </summary>
    public interface IRollCounterRead
    {
        int RollNumber { get; }
    }
}
