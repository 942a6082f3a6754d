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
        /// Raised before the counters of the roll are cleared.
        /// </summary>
        event System.Action BeforeReset;

        /// <summary>
        /// The measurement results of the roll that failed.
        /// </summary>
        int MeasurementDefectCount { get; }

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
        /// Counts an inspected repeat with the defect size of each lane (indexed by lane Index).
        /// <paramref name="defectiveLanes"/> gets the lanes with a defect, <paramref name="imageLineDefectDetected"/>
        /// the images (rows of <paramref name="inspectionResults"/>, [image, lane Index]) with a defect in one of them.
        /// True if the repeat has a defect.
        /// </summary>
        bool AddInspectedRepeat(int[,] inspectionResults, JalbeNix.ServiceRegistry.ILane[] lanes, ref TubeContracts.Inspection.LaneType defectiveLanes, bool[] imageLineDefectDetected, TubeContracts.Enums.LaneDefectSize[] laneSizes);

        /// <summary>
        /// Counts the repeat again as the last one was counted and hands back its defective lanes,
        /// images and lane sizes. True if that repeat had a defect.
        /// </summary>
        bool DuplicateLastRepeat(ref TubeContracts.Inspection.LaneType defectiveLanes, bool[] imageLineDefectDetected, Brilato.Core.LaneDefectSizeClassification laneSizes);

        void AddMeasurementResults(TubeContracts.Inspection.IMeasurementResult[] results, int repeatIndex);

        /// <summary>
        /// Starts the counters of the next roll.
        /// </summary>
        void Swap();
    }
}
