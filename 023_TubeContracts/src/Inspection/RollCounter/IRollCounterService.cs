namespace TubeContracts.Inspection.RollCounter
{
    /// <summary>
    /// The repeat counters of the current roll.
    /// </summary>
    public interface IRollCounterReadService : IRollCounterRead
    {
        int RepeatCount { get; }
        int RepeatIndex { get; }

        /// <summary>
        /// The repeats of the roll that were not inspected.
        /// </summary>
        int NotInspectedRepeats { get; }

        /// <summary>
        /// Of the last <paramref name="repeats"/> repeats, those with a defect of at least
        /// <paramref name="size"/>; the repeats not inspected count too when
        /// <paramref name="countNotInspected"/> is set.
        /// </summary>
        int GetDefectiveRepeatCount(bool countNotInspected, TubeContracts.Enums.LaneDefectSize size, int repeats);

        event System.Action Reset;

        /// <summary>
        /// Raised after Reset, with the roll number the counters now count for.
        /// </summary>
        event System.Action<int> AfterReset;
    }

    /// <summary>
    /// The roll counter that the inspection counts its repeats into.
    /// </summary>
    public interface IRollCounterWriteService : IRollCounterReadService
    {
        new int RollNumber { get; set; }

        void AddNotInspectedRepeat(JalbeNix.ServiceRegistry.ILane[] lanes);

        /// <summary>
        /// Starts the counters of the next roll.
        /// </summary>
        void Swap();
    }
}
