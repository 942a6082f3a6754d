using System;
using System.Timers;

namespace JalbeNix.Signaling.Helpers
{


    public interface ISingleShotTimer
    {
        event ElapsedEventHandler Elapsed;
        void Fire(TimeSpan duration);
    }

    internal class SingleShotTimer : ISingleShotTimer
    {
        private Timer m_timer = new Timer();
        internal DateTime m_timerPendingTill;

        /// <summary>
        /// The empty default handler lets Elapsed be raised without a null check.
        /// </summary>
        public event ElapsedEventHandler Elapsed = (e, s) => { return; };

        public SingleShotTimer()
        {
            m_timer.Elapsed += OnTimer;
            // AutoReset off gives a single tick per Fire call.
            m_timer.AutoReset = false;
        }

        internal void OnTimer(object sender, ElapsedEventArgs e)
        {
            // If Fire is called again before the old tick runs, a late tick from the earlier
            // interval sees the new deadline still ahead and the timer restarted, and is ignored.
            if (m_timerPendingTill <= DateTime.Now || !m_timer.Enabled)
            {

                Elapsed(this, e);
            }
        }

        public void Fire(TimeSpan duration)
        {
            m_timerPendingTill = DateTime.Now + duration;
            // Stopping before the new interval restarts the countdown, so a repeated Fire extends
            // the deadline rather than adding a second tick.
            m_timer.Stop();
            m_timer.Interval = duration.TotalMilliseconds;
            m_timer.Start();
        }

    }
}
