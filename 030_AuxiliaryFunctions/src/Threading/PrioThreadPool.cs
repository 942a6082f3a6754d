using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// A pool of its own background threads at one priority (the stripe copies run above the
    /// program's normal threads, which the shared .NET pool cannot do). Run queues the work; the
    /// next free thread takes it.
    /// </summary>
    public class PrioThreadPool
    {
        private readonly BlockingCollection<Action> m_Work = new BlockingCollection<Action>();
        private readonly List<Thread> m_Threads = new List<Thread>();
        private readonly object m_Lock = new object();
        private readonly string m_Name;
        private readonly bool m_RecreateOnNoThread;
        private ThreadPriority m_Priority;

        public PrioThreadPool(ThreadPriority priority, string name, bool recreateOnNoThread = false, int numberOfThreads = 1)
        {
            m_Priority = priority;
            m_Name = name;
            m_RecreateOnNoThread = recreateOnNoThread;
            for (int i = 0; i < Math.Max(1, numberOfThreads); i++)
            {
                StartThread();
            }
        }

        public void SetPriority(ThreadPriority priority)
        {
            lock (m_Lock)
            {
                m_Priority = priority;
                foreach (var thread in m_Threads)
                {
                    thread.Priority = priority;
                }
            }
        }

        /// <summary>
        /// Queues the action. With recreateOnNoThread a pool whose threads have all ended (an
        /// action threw) gets a new one first, so queued work is not left waiting.
        /// </summary>
        public void Run(Action action)
        {
            if (m_RecreateOnNoThread)
            {
                lock (m_Lock)
                {
                    m_Threads.RemoveAll(t => !t.IsAlive);
                    if (m_Threads.Count == 0)
                    {
                        StartThread();
                    }
                }
            }
            m_Work.Add(action);
        }

        private void StartThread()
        {
            var thread = new Thread(Work) { IsBackground = true, Priority = m_Priority, Name = m_Name + " " + (m_Threads.Count + 1) };
            m_Threads.Add(thread);
            thread.Start();
        }

        private void Work()
        {
            foreach (var action in m_Work.GetConsumingEnumerable())
            {
                action();
            }
        }
    }
}
