using System.Threading;

namespace TubeSystem
{
    public delegate void nqParametrizedThreadBody(int aThreadId);
    public delegate void nqThreadStop(int aThreadId);
    public delegate T nqParametrizedThreadBodyWithResult<T>(int aThreadId, object threadParams);
    public delegate void nqThreadStopWithResult<T>(int aThreadId, T result);

    /// <summary>
    /// Makes the threads of one kind: each derived factory names them and sets their priority and
    /// whether they are background threads; every thread gets the next sequence number of its
    /// factory.
    /// </summary>
    public abstract class nqThreadFactory
    {
        protected string threadName = "nqThread";
        protected ThreadPriority threadPriority = ThreadPriority.Normal;
        protected bool threadIsBackground = true;
        private int m_Sequence;

        internal string ThreadName => threadName;

        /// <summary>A thread that runs the body and then the stop handler, both given its sequence number.</summary>
        public nqThread CreateThread(nqParametrizedThreadBody threadBody, nqThreadStop threadStop = null)
        {
            return new nqThread(this, NextSequencyID(), threadBody, threadStop);
        }

        /// <summary>
        /// A thread whose body returns a result that its stop handler receives; both run in the
        /// synchronization context of the caller.
        /// </summary>
        public nqThreadWithResult<T> CreateThreadWithResult<T>(nqParametrizedThreadBodyWithResult<T> threadBody, object threadParams, nqThreadStopWithResult<T> threadStop)
        {
            return new nqThreadWithResult<T>(this, SynchronizationContext.Current, NextSequencyID(), threadBody, threadParams, threadStop);
        }

        internal Thread CreateSystemThread(ThreadStart start)
        {
            return new Thread(start) { Name = threadName, Priority = threadPriority, IsBackground = threadIsBackground };
        }

        private int NextSequencyID() => Interlocked.Increment(ref m_Sequence);
    }
}
