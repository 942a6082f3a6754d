using System;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace JalbeNix.Signaling.Interface
{
    /// <summary>
    /// A position on the web, in repeats, at which outputs are to be driven.
    /// </summary>
    public interface ISignal
    {
        SignalTypes Types { get; set; }
        LaneType LaneMask { get; set; }
        uint EventMask { get; set; }
        bool Skipped { get; set; }
        bool Disabled { get; }
        double SignalPosition { get; }
        double StopPosition { get; }
        int Repeat { get; }
        int ID { get; }
    }

    /// <summary>
    /// Signals ordered by their stop position.
    /// </summary>
    public interface ISignalQueue
    {
        int Count { get; }
        bool IsEmpty { get; }
        void Add(ISignal signal);
        ISignal CreateSignal(int repeat, int image, SignalTypes types);
        ISignal CreateImmediateSignal(SignalTypes types);
        ISignal[] GetSignals(int repeat, int count = 1);
        void Remove(SignalTypes types);
        void RemoveAll();
    }

    /// <summary>
    /// Drives the outputs from the signal queue as the web moves; each strategy serves the signal
    /// types it was registered for.
    /// </summary>
    public interface ISignalOutput
    {
        /// <summary>Raised when a signal sets its output.</summary>
        event Action<ISignal> SignalReached;

        ISignalStrategy RegisterStrategy(SignalTypes types, SignalOutputStrategies strategy, IOStrategies io);
        void UnregisterAllStrategies();
        ISignalStrategy[] GetStrategies(SignalTypes types);
    }

    public interface ISignalStrategy
    {
        SignalTypes Types { get; }

        /// <summary>The consumer bit this strategy holds in the queue.</summary>
        uint ConsumerID { get; }

        IIOStrategy Pin { get; }

        void Process(double position);
    }

    /// <summary>
    /// An output: Set with the part of the ramp still to go (1 down to 0), or Reset.
    /// </summary>
    public interface IIOStrategy
    {
        void Set(double percentDone, ISignal signal);
        void Reset();
        IOStrategies StrategyType { get; }
    }

    public enum IOStrategies
    {
        None,
        DefectPin,
        SlowDownPin,
        FinalStopPin,
        FourLanes,
        SixLanes,
        TenLanes
    }

    public enum SignalOutputStrategies
    {
        DefectFound,
        DefectFoundReverse,
        DefectFoundToggling,
        Alarm,
        Immediate,
        FinalStop,
        SlowDown,
        ActualPathPositionSlowDown
    }
}
