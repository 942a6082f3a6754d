namespace TubeContracts.Configuration
{
    /// <summary>
    /// Distances of the signal queue, converted to repeats.
    /// </summary>
    public interface ISignalQueueSettings
    {
        int ImagesPerLane { get; }

        /// <summary>Height of one camera line.</summary>
        double LineHeightRepeats { get; }

        double StripeHeightRepeats { get; }

        double DistanceToTargetRepeats { get; }

        double SignalDurationRepeats { get; }

        double SlowDownDistanceRepeats { get; }

        double FinalStopDistanceRepeats { get; }

        double RewinderSyncOffsetRepeats { get; }

        double QLinkDefectOffsetRepeats { get; }

        double WasteOffsetRepeats { get; }

        /// <summary>Lanes whose QLink signals are put out.</summary>
        uint EnabledQLinkSignalLanes { get; }

        double SignalLineToRepeat(long signalLine);

        double MillimetersToRepeats(double millimeters);
    }

    /// <summary>
    /// Speed profile the machine follows when it brakes.
    /// </summary>
    public interface IBrakingCurveSettings
    {
        void Start();
    }
}
