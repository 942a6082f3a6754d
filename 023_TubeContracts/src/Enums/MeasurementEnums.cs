namespace TubeContracts.Enums
{
    public enum DistanceMonitoringProcessingMethod
    {
        EdgeBased,
        IconBased,
    }

    /// <summary>
    /// How a gray value profile is evaluated: one line, averaged, or per colour channel.
    /// </summary>
    public enum GrayValueProfileEvaluationMode
    {
        Basic,
        Single,
        Average,
        MultipleAverage,
        MultipleMedian,
        Red,
        Green,
        Blue,
    }

    /// <summary>
    /// How many inspection results go into the result file; Off and Nothing name None.
    /// </summary>
    public enum InspectionResultFileEntryFrequency
    {
        None = 0,
        Off = None,
        Nothing = None,
        NoLoggingResultsWithoutDefects,
        Log1PercentOfAllResults,
        Log2PercentOfAllResults,
        Log5PercentOfAllResults,
        Log10PercentOfAllResults,
        Log20PercentOfAllResults,
        LogAllResults,
    }
}
