/*
 * Collects timing statistics for each fiStatisticEntry value: minimum, a running sum for the
 * average, and maximum. Times arrive through RegisterTimeTicks without counting, and SyncCount
 * advances every entry's counter once per call. When any entry reaches
 * GD.Settings.StatisticsGuiUpdateInterval, the whole entry array is published through
 * fiCollectedStatisticEvent, and then every entry is reset.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using TubeVision.Stripe.Visualisation.TubeGink;
using TubeVision.Common.Constants;
using TubeVision.Stripe.Visualisation.AdvancedAlgorithms;
using TubeVision.Common.Utilities;
using TubeVision.Common.Utilities.Enums;
using TubeVision.Stripe.Visualisation.Contracts;
using DefectViewEnhancement;

namespace Brilato.Core
{
    public class StatisticEntry
    {
        public delegate void NewMinAverageMaxStatisticDelegate();
        public event NewMinAverageMaxStatisticDelegate StatisticEvent;

        long minTime = long.MaxValue;
        long averageTimeSum = 0;
        long maxTime = 0;
        int timesCount = 0;

        public long MinTime { get { return minTime; } }
        public long MaxTime { get { return maxTime;} }
        /// <summary>
        /// With no counted samples this divides by zero. A zero sum gives NaN, and a positive sum
        /// gives positive infinity.
        /// </summary>
        public double AvgTime { get { return (double)averageTimeSum / (double)timesCount; } }

        /// <summary>
        /// Every call updates min, sum and max. Only a counted call advances the counter, raises
        /// StatisticEvent on reaching the interval and then clears the entry.
        /// </summary>
        public void RegisterTime(long time, bool count)
        {
            minTime = Math.Min(minTime, time);
            averageTimeSum += time;
            maxTime = Math.Max(maxTime, time);

            if (count)
            {
                timesCount++;

                if (timesCount >= GD.Settings.StatisticsGuiUpdateInterval)
                {
                    StatisticEvent();

                    minTime = long.MaxValue;
                    averageTimeSum = 0;
                    maxTime = 0;
                    timesCount = 0;
                }
            }
        }

        /// <summary>
        /// Advances the counter and reports whether it reached the update interval. With reset set,
        /// the entry is also cleared at that point.
        /// </summary>
        public bool SyncCount(bool reset)
        {
            this.timesCount++;
            bool ret = timesCount >= GD.Settings.StatisticsGuiUpdateInterval;

            if (ret && reset)
                this.SyncReset();

            return ret;
        }

        public void SyncReset()
        {
            minTime = long.MaxValue;
            averageTimeSum = 0;
            maxTime = 0;
            timesCount = 0;
        }
    }

    public class nqStatisticsFI
    {
        public delegate void fiCollectedStatisticDelegate(StatisticEntry[] entries);
        public event fiCollectedStatisticDelegate fiCollectedStatisticEvent;

        /// <summary>
        /// Entries are indexed by casting the enum value to int. The enum values must therefore run
        /// from 0 to Length - 1 without gaps.
        /// </summary>
        fiStatisticEntry[] entryTypes = (fiStatisticEntry[])Enum.GetValues(typeof(fiStatisticEntry));
        StatisticEntry[] entries;

        public nqStatisticsFI()
        {
            entries = new StatisticEntry[entryTypes.Length];

            foreach (var entry in entryTypes)
            {
                entries[(int)entry] = new StatisticEntry();
                entries[(int)entry].StatisticEvent += new StatisticEntry.NewMinAverageMaxStatisticDelegate(nqStatisticsFI_StatisticEvent);
            }
        }

        /// <summary>
        /// The |= makes every entry's SyncCount run; none is skipped. The event receives the live
        /// entry objects before SyncReset clears them, so handlers must read the values during the
        /// call.
        /// </summary>
        public void SyncCount()
        {
            bool test = false;

            foreach (var entry in entryTypes)
                test |= entries[(int)entry].SyncCount(false);

            if (test && fiCollectedStatisticEvent != null)
                fiCollectedStatisticEvent(this.entries);

            if (test)
            {
                foreach (var entry in entryTypes)
                    entries[(int)entry].SyncReset();
            }
        }

        /// <summary>
        /// Adds a time without counting. An entry's average is therefore the time sum divided by
        /// the number of SyncCount calls since the last reset, not by the number of times
        /// registered.
        /// </summary>
        public void RegisterTimeTicks(fiStatisticEntry entry, long time)
        {
            entries[(int)entry].RegisterTime(time, false);
        }

        void nqStatisticsFI_StatisticEvent()
        {
            if (fiCollectedStatisticEvent != null)
                fiCollectedStatisticEvent(this.entries);
        }
    }
}
