using AuxiliaryFunctions;
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.WaitScreen.Facades;
using JalbeNix.WaitScreen.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace JalbeNix.WaitScreen
{
    /// <summary>
    /// Owns one UI thread per wait screen, keyed by managed thread ID; every access to the map goes
    /// through m_Lock.
    /// </summary>
    public class WaitScreenService : IService, IWaitScreenService
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private readonly object m_Lock = new object();
        private TimeSpan m_MaxTerminationTime = TimeSpan.FromSeconds(5);
        private DispatcherTimer m_TimeOut;
        private Dictionary<int, WaitScreenThread> m_WaitScreens;

        public WaitScreenService(string appName)
        {
            m_WaitScreens = new Dictionary<int, WaitScreenThread>(10);

            this.Register();

            // With NoSplash set, no thread or timer is created and Splash swallows every call.
            if (CommandLineParser.Arguments.Instance["NoSplash"].IsSet)
            {
                Splash = new SplashScreenFake();
            }
            else
            {
                // The startup splash is created through the same path as any other wait screen, so
                // it also gets an ID and is reaped by the timer.
                Splash = new Facades.SplashScreen(CreateWaitScreen(string.Format(Translations.STARTING, appName)));

                // The timer ticks on the constructing thread's dispatcher, so ticks only run once
                // that thread pumps messages.
                m_TimeOut = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(2000)
                };
                m_TimeOut.Tick += TimeOut_Tick;
                m_TimeOut.Start();
            }
        }

        public ServiceType ServiceType => ServiceType.WaitScreens;
        public TubeContracts.Infrastructure.IWaitScreen Splash { get; private set; }

        /// <summary>
        /// Registers a new WaitScreen.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>WaitScreen ID</returns>
        public int RegisterWaitScreen(string message)
        {
            return CreateWaitScreen(message);
        }

        /// <summary>
        /// Registers a wait screen with the default message.
        /// </summary>
        public int RegisterHourGlass()
        {
            return CreateWaitScreen(Translations.DEFAULT_MESSAGE);
        }

        /// <summary>
        /// Reports the progress.
        /// </summary>
        /// <param name="id">The ID.</param>
        /// <param name="message">The message.</param>
        public void ReportProgress(int id, string message)
        {
            lock (m_Lock)
            {
                // Unknown or already removed IDs are ignored, so callers may report after a screen
                // has closed.
                if (m_WaitScreens.ContainsKey(id))
                {
                    m_WaitScreens[id].SetProgressMessage(message);
                }
            }
        }

        /// <summary>
        /// Shows the attention message.
        /// </summary>
        /// <param name="id">The ID.</param>
        /// <param name="message">The message.</param>
        public void ShowAttentionMessage(int id, string message)
        {
            lock (m_Lock)
            {
                if (m_WaitScreens.ContainsKey(id))
                {
                    m_WaitScreens[id].ShowAttentionMessage(message);
                }
            }
        }

        /// <summary>
        /// Closes the wait screen.
        /// </summary>
        /// <param name="id">The ID.</param>
        public void CloseWaitScreen(int id)
        {
            lock (m_Lock)
            {
                if (m_WaitScreens.ContainsKey(id))
                {
                    m_WaitScreens[id].Close();
                }
            }
        }

        /// <summary>
        /// Timeouts the tick.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void TimeOut_Tick(object sender, EventArgs e)
        {
            lock (m_Lock)
            {
                // Keys are copied first because the loop may remove from the dictionary.
                foreach (var id in m_WaitScreens.Keys.ToArray())
                {
                    var w = m_WaitScreens[id];
                    if (w.IsAlive == false)
                    {
                        m_WaitScreens.Remove(id);
                        log.Info("WaitScreen thread with ID {0} properly terminated.", w.ID);
                        w = null;
                        // Only one dead thread is removed per tick; later screens are checked on
                        // the next tick, about 2 seconds later.
                        return;
                    }
                    // Each tick calls Close again while a screen stays idle; a repeat call after
                    // the first close aborts the thread.
                    if (w.LastActionTimedOut)
                    {
                        w.Close();
                        log.Info("Trying to terminate WaitScreen thread with ID {0} due to time out.", w.ID);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the wait screen.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>ID of the wait screen thread created.</returns>
        private int CreateWaitScreen(string message)
        {
            lock (m_Lock)
            {
                var w = new WaitScreenThread(message);
                m_WaitScreens.Add(w.ID, w);
                log.Info("Created WaitScreen '{0}' with thread ID {1}.", message, w.ID);
                return w.ID;
            }
        }
    }

    internal class WaitScreenThread
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// MaxValue until the first progress or attention call or an early Close, so a screen that
        /// never reports never times out; Subtract gives a negative span.
        /// </summary>
        private DateTime m_LastAction = DateTime.MaxValue;
        private readonly TimeSpan m_MaxIdleTime = TimeSpan.FromSeconds(15);
        private bool m_Closed;
        private Thread m_Thread;
        private const DispatcherPriority m_Prio = DispatcherPriority.Normal;
        private Splash m_Splash;

        /// <summary>
        /// Read only after Start, so the ID is the new UI thread's, not the caller's.
        /// </summary>
        public int ID => m_Thread.ManagedThreadId;

        public WaitScreenThread(string message)
        {
            // The window is assigned from the new thread, so m_Splash stays null until that thread
            // has built it; calls before then are skipped, and a Close before then is retried by
            // the timer.
            m_Thread = new Thread(() => CreateSplashInNewThread(ref m_Splash, message));
            // WPF windows need an STA thread.
            m_Thread.SetApartmentState(ApartmentState.STA);
            m_Thread.Name = message + "_Thread";
            // Background, so a leftover splash thread does not keep the process alive on exit.
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        public bool LastActionTimedOut => DateTime.Now.Subtract(m_LastAction) >= m_MaxIdleTime;
        public bool IsAlive => m_Thread != null && m_Thread.IsAlive;

        private void CreateSplashInNewThread(ref Splash s, string message)
        {
            s = new Splash(message);
            s.Show();
            // Start the Dispatcher Processing
            Dispatcher.Run();
        }

        internal void SetProgressMessage(string message)
        {
            if (!m_Thread.IsAlive)
                return;
            
            // Invoke blocks the caller until the UI thread has set the text; the idle clock
            // restarts only after that.
            m_Splash?.Dispatcher.Invoke(() => m_Splash.SetProgressMessage(message), m_Prio);
            m_LastAction = DateTime.Now;
        }

        internal void ShowAttentionMessage(string message)
        {
            if (!m_Thread.IsAlive)
                return;

            m_Splash?.Dispatcher.Invoke(() => m_Splash.ShowAttentionMessage(message), m_Prio);
            m_LastAction = DateTime.Now;
        }

        internal void Close()
        {
            if (!m_Closed)
            {
                // The window does not exist yet; mark the screen as timed out so the next tick
                // calls Close again.
                if (m_Splash == null) m_LastAction = DateTime.MinValue;

                // Window close and dispatcher shutdown must run on the splash's own thread;
                // shutting down ends Dispatcher.Run and lets the thread exit.
                m_Splash?.Dispatcher.Invoke(m_Prio, new ThreadStart(() =>
                {
                    if (m_Splash.IsLoaded) m_Splash.Close();

                    // Stop the Dispatcher Processing
                    Dispatcher.CurrentDispatcher.BeginInvokeShutdown(m_Prio);
                    m_Closed = true;
                }));
            }
            else
            {
                // Reached only when Close is called again after a completed close, i.e. the thread
                // is still running after its dispatcher was told to stop.
                m_Thread.Abort();
                log.Warn("WaitScreen {0} thread time out and was aborted.", m_Thread.Name);
            }
        }
    }
}
