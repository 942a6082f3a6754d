/*
 * Declares the contract for recording timings and counts (IMeasure) and the read-only,
 * change-notifying view used to show one measure's statistics and history (IMeasureReader).
 * MeasureType's many names fall onto just four distinct values.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;

namespace PerformanceMonitoring
{
    public enum MeasureType
    {
        NumberOfItems = 0x00010100,
        RateOfCountsPerSecond = 0x10410500,
        AverageTimer = 0x30020400,
        AverageCount = 0x40020500,

        // Names the callers use for the same four kinds: timings in µs, counts, rates, averages.
        // Count only appears as Timer | Count, which stays an AverageTimer.
        Time = AverageTimer,
        /// <summary>
        /// Aliases share values with the base members, so ToString on such a value may return any
        /// of the names, and a switch cannot hold case labels for two aliases of one value.
        /// </summary>
        Timer = AverageTimer,
        Count = AverageTimer,
        AccumulatedTimings = AverageTimer,
        CalculationTimeMicroSecond = AverageTimer,
        CyclesOfCurrentMachine = AverageTimer,
        InspectionMeasure = AverageTimer,
        PerfMonBase = AverageTimer,
        ElementCount = NumberOfItems,
        Scan = RateOfCountsPerSecond,
        AverageLineLag = AverageCount,
        StripesArrived_LinesInBuffer_LinesBuffered = AverageCount
    }

    public interface IMeasure : IDisposable
    {
        long GetTicks();

        void StartMeasure();

        void StopMeasure();

        void AddMeasure(long val);

        void AddMeasure();
    }

    public interface IMeasureReader : IDisposable, INotifyPropertyChanged
    {
        double CurrentValue { get; }

        double MinValue { get; }

        /// <summary>
        /// The view right-aligns History inside MaxHistoryLength slots, so History.Length is
        /// expected not to exceed MaxHistoryLength.
        /// </summary>
        double[] History { get; }

        double MaxValue { get; }

        double AvgValue { get; }

        string Name { get; }

        string Parent { get; }

        string Category { get; }

        string Unit { get; }

        string Help { get; }

        int MaxHistoryLength { get; }

        /// <summary>
        /// GraphColor is the only settable member; the view builds both its line and average
        /// brushes from it.
        /// </summary>
        Color GraphColor { get; set; }

        string DisplayName { get; }
    }
}
