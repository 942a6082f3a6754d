using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace JalbeNix.RollMap
{
    /// <summary>
    /// A holder of a SyncBackgroundWorker that others start, stop, pause and resume.
    /// </summary>
    public interface IHasSyncBackgroundWorker
    {
        SyncBackgroundWorker backgroundWorker { get; }
        void StopWorker();
        void StartWorker();
        void PauseWorker();
        void ResumeWorker();
    }

    /// <summary>
    /// Background worker that calls a step at a fixed interval until it is cancelled, and can be
    /// paused in between. Completed is true while it does not run. A window handed to
    /// SetClosePendig is closed on its own thread once the worker has completed.
    /// </summary>
    public class SyncBackgroundWorker : BackgroundWorker
    {
        private readonly ManualResetEventSlim m_Running = new ManualResetEventSlim(true);
        private readonly int m_IntervalMilliseconds;
        private readonly System.Action m_Step;
        private Window m_ClosePending;

        public SyncBackgroundWorker(System.Action step, int intervalMilliseconds)
        {
            m_Step = step;
            m_IntervalMilliseconds = intervalMilliseconds;
            WorkerSupportsCancellation = true;
        }

        public bool Completed { get; private set; } = true;

        public bool Paused => !m_Running.IsSet;

        public void Start()
        {
            if (!Completed)
                return;
            Completed = false;
            m_Running.Set();
            RunWorkerAsync();
        }

        public void Pause() => m_Running.Reset();

        public void Resume() => m_Running.Set();

        public void SetClosePendig(Window window)
        {
            m_ClosePending = window;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            while (!CancellationPending)
            {
                // A paused worker waits here; a cancel while paused ends it at the next interval.
                if (m_Running.Wait(m_IntervalMilliseconds) && !CancellationPending)
                {
                    m_Step();
                    Thread.Sleep(m_IntervalMilliseconds);
                }
            }
            e.Cancel = true;
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            Completed = true;
            base.OnRunWorkerCompleted(e);
            var window = m_ClosePending;
            m_ClosePending = null;
            window?.Dispatcher.InvokeAsync(window.Close);
        }
    }
}
