using System.Diagnostics;

namespace PerformanceMonitoring
{
    /// <summary>
    /// In-process measure on the high-resolution clock, for code that profiles itself without a
    /// performance counter (the blob filter timing). Each StopMeasure or AddMeasure(value) is one
    /// sample; Count and TotalTicks sum them up.
    /// </summary>
    public class PerformanceMeasure : IMeasure
    {
        private long m_Start;

        public static IMeasure QueryPerformanceCounter()
        {
            return new PerformanceMeasure();
        }

        public long Count { get; private set; }

        public long TotalTicks { get; private set; }

        public long GetTicks()
        {
            return Stopwatch.GetTimestamp();
        }

        public void StartMeasure()
        {
            m_Start = GetTicks();
        }

        public void StopMeasure()
        {
            AddMeasure(GetTicks() - m_Start);
        }

        public void AddMeasure(long val)
        {
            TotalTicks += val;
            Count++;
        }

        public void AddMeasure()
        {
            Count++;
        }

        public void Dispose()
        {
        }
    }
}
