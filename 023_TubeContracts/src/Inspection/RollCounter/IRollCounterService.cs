namespace TubeContracts.Inspection.RollCounter
{
    /// <summary>
    /// The repeat counters of the current roll.
    /// </summary>
    public interface IRollCounterReadService : IRollCounterRead
    {
        int RepeatCount { get; }
        int RepeatIndex { get; }

        event System.Action Reset;
    }

    /// <summary>
    /// The roll counter that the inspection counts its repeats into.
    /// </summary>
    public interface IRollCounterWriteService : IRollCounterReadService
    {
    }
}
