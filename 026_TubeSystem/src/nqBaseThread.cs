/*
 * Runs a body and an optional stop handler on a system thread that the owning factory builds,
 * named and set up by that factory. Start creates the system thread only when called, so IsAlive,
 * ThreadState and Join report a not-started state until then. nqThread binds its sequence number
 * into both delegates.
 */
using System.Threading;

namespace TubeSystem
{
    /// <summary>
    /// A thread made by an nqThreadFactory: Start runs the body and then, also when the body
    /// throws, the stop handler on a new thread.
    /// </summary>
    public abstract class nqBaseThread
    {
        protected ThreadStart _threadBody;
        protected ThreadStart _threadStop;
        private readonly nqThreadFactory m_Factory;
        private Thread m_Thread;

        /// <summary>
        /// Passes null as the thread parameters; only the five-argument constructor stores them.
        /// </summary>
        protected nqBaseThread(int factoryUniqueSequencyID, nqThreadFactory threadFactory, ThreadStart threadBody, ThreadStart threadStop)
            : this(factoryUniqueSequencyID, threadFactory, threadBody, null, threadStop)
        {
        }

        protected nqBaseThread(int factoryUniqueSequencyID, nqThreadFactory threadFactory, ThreadStart threadBody, object threadParams, ThreadStart threadStop)
        {
            uniqueSequencyID = factoryUniqueSequencyID;
            m_Factory = threadFactory;
            _threadBody = threadBody;
            _threadStop = threadStop;
            ThreadParams = threadParams;
        }

        public readonly int uniqueSequencyID;

        public object ThreadParams { get; }

        public bool IsAlive => m_Thread?.IsAlive ?? false;

        /// <summary>The name the factory gives its threads.</summary>
        public string Name => m_Factory.ThreadName;

        /// <summary>
        /// Before Start there is no system thread, so this reports Unstarted instead of failing.
        /// </summary>
        public ThreadState ThreadState => m_Thread?.ThreadState ?? ThreadState.Unstarted;

        public void Start()
        {
            // Each Start call makes a new system thread and overwrites m_Thread, so Join and
            // IsAlive follow only the latest one.
            m_Thread = m_Factory.CreateSystemThread(() =>
            {
                try
                {
                    _threadBody?.Invoke();
                }
                finally
                {
                    // The finally runs the stop handler on the same thread even when the body
                    // throws; the exception then still leaves the thread.
                    _threadStop?.Invoke();
                }
            });
            m_Thread.Start();
        }

        public void Join() => m_Thread?.Join();

        /// <summary>
        /// With no thread yet, the timed Join returns true at once, as if the thread had already
        /// ended.
        /// </summary>
        public bool Join(int millisecondsTimeout) => m_Thread == null || m_Thread.Join(millisecondsTimeout);
    }

    public class nqThread : nqBaseThread
    {
        /// <summary>
        /// The lambdas capture uniqueSequencyID, so body and stop both receive this thread's
        /// number; a null stop stays null and Start's null-conditional call skips it.
        /// </summary>
        protected internal nqThread(nqThreadFactory threadFactory, int uniqueSequencyID, nqParametrizedThreadBody threadBody, nqThreadStop threadStop)
            : base(uniqueSequencyID, threadFactory, () => threadBody(uniqueSequencyID), threadStop == null ? null : (ThreadStart)(() => threadStop(uniqueSequencyID)))
        {
        }
    }
}
