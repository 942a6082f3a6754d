/*
 * Runs queued actions one at a time, in the order they were added, on a single dedicated
 * foreground thread. Enqueue returns as soon as the action is queued, while EnqueueWait queues a
 * wrapper that signals an event and blocks the caller until its action has run. Stop clears the
 * running flag under the lock, queues a marker action and waits for it so that earlier actions
 * finish, then cancels the consumer and joins the thread. Dispose goes through Stop before
 * disposing the queue and token source.
 */
using NLog;
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Concurrent;
using System.Threading;
using TubeContracts.Infrastructure;

namespace Brilato.Core.Services
{
    public class AsyncEventQueueService : IAsyncEventQueueService, IDisposable
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Unbounded FIFO consumed only by Execute on the worker thread.
        /// </summary>
        private readonly BlockingCollection<Action> m_Queue = new BlockingCollection<Action>();
        private readonly CancellationTokenSource m_Source = new CancellationTokenSource();
        private readonly Thread m_EventQueueThread;

        /// <summary>
        /// Set false by Stop under m_Lock and by Execute when its loop ends; once false, both
        /// enqueue methods return false.
        /// </summary>
        private bool m_Running = true;
        private readonly object m_Lock = new object();

        public AsyncEventQueueService()
        {
            this.Register();
            m_EventQueueThread = new Thread(Execute);
            m_EventQueueThread.Name = nameof(AsyncEventQueueService);
            // As a foreground thread it keeps the process alive until Stop cancels the loop and
            // joins it.
            m_EventQueueThread.IsBackground = false;
            m_EventQueueThread.Start();
        }

        public ServiceType ServiceType => ServiceType.AsyncEventQueue;

        public bool Enqueue(Action action)
        {
            if (m_Running == false)
            {
                return false;
            }

            m_Queue.Add(action);
            return true;
        }

        public bool EnqueueWait(Action action)
        {
            if (m_Running == false)
            {
                return false;
            }

            using (var evt = new ManualResetEvent(false))
            {
                lock (m_Lock)
                {
                    // Re-checked under the lock that Stop uses to clear the flag, so a wrapper is
                    // either queued ahead of Stop's flush marker and runs, or is refused;
                    // otherwise the caller could wait on an action nobody will run.
                    if (m_Running == false)
                    {
                        return false;
                    }

                    m_Queue.Add(() =>
                    {
                        try
                        {
                            action();
                        }
                        finally
                        {
                            // Signalled in finally so the caller wakes even when the action
                            // throws; Execute logs that exception, and EnqueueWait still returns
                            // true.
                            evt.Set();
                        }
                    });
                }
                // Blocks until the worker runs the wrapper, so this must not be called from an
                // action already running on this queue.
                evt.WaitOne();
            }

            return true;
        }

        public bool Stop()
        {
            if (m_Running == false)
            {
                return false;
            }

            log.Info("Stopping AsyncEventQueue service.");
            LogManager.Flush();

            lock (m_Lock)
            {
                m_Running = false;
            }
            // Must precede Cancel, because cancelling ends the consuming loop and leaves any
            // still-queued actions unrun.
            Flush();
            m_Source.Cancel();

            m_EventQueueThread.Join();
            return true;
        }

        private void Flush()
        {
            using (ManualResetEvent evt = new ManualResetEvent(false))
            {
                // Because the queue is FIFO, the marker runs only after every action added before
                // it.
                m_Queue.Add(() => evt.Set());
                evt.WaitOne();
            }
        }

        private void Execute()
        {

            try
            {
                // Blocks while the queue is empty; cancelling m_Source makes it throw
                // OperationCanceledException.
                foreach (var action in m_Queue.GetConsumingEnumerable(m_Source.Token))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Error executing asynchronous task. Continuing with next asynchronous task.");
                    }
                }
            }
            catch (OperationCanceledException oce)
            {
                // Checks the token carried by the exception to tell a cancellation requested
                // through Stop apart from any other.
                if (oce.CancellationToken.IsCancellationRequested)
                {
                    log.Info("Stopped AsyncEventQueue service.");
                }
                else
                {
                    log.Error(oce, "Stopped AsyncEventQueue service unplanned.");
                }
            }

            m_Running = false;
        }

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Stop returns false when the service is already stopped, so a Dispose after
                    // Stop still disposes the queue and source.
                    Stop();

                    m_Queue.Dispose();
                    m_Source.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
