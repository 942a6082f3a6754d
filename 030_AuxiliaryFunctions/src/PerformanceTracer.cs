using System.Diagnostics;

namespace AuxiliaryFunctions
{
    /// <summary>Times a named piece of work; when enabled, a restart can trace the time since the last one.</summary>
    public class PerformanceTracer
    {
        private readonly Stopwatch m_stopwatch = new Stopwatch();

        public PerformanceTracer(string name, bool enabled)
        {
            Name = name;
            Enabled = enabled;
        }

        public string Name { get; }

        public bool Enabled { get; set; }

        public void Restart(bool trace)
        {
            if (Enabled && trace && m_stopwatch.IsRunning)
                InternalTrace.WriteLine("{0}: {1} ms", Name, m_stopwatch.Elapsed.TotalMilliseconds);
            m_stopwatch.Restart();
        }
    }
}
