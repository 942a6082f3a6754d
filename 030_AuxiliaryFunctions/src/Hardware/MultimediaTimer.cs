using System;
using System.Threading;

namespace AuxiliaryFunctions.Hardware
{
    /// <summary>
    /// Minimum: one tick, at least Period milliseconds after Start. Periodic: a tick every Period.
    /// </summary>
    public enum TimerMode
    {
        Minimum,
        Periodic
    }

    /// <summary>
    /// Millisecond timer (managed, on the thread pool); Start while running starts it over.
    /// </summary>
    public class MultimediaTimer : IDisposable
    {
        private readonly Timer m_timer;

        public MultimediaTimer()
        {
            m_timer = new Timer(_ => Tick?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler Tick;

        public int Period { get; set; } = 1;

        public TimerMode Mode { get; set; }

        public void Start()
        {
            m_timer.Change(Period, Mode == TimerMode.Periodic ? Period : Timeout.Infinite);
        }

        public void Stop()
        {
            m_timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            m_timer.Dispose();
        }
    }
}
