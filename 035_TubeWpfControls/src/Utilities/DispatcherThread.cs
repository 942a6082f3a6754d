using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TubeWpfControls.Utilities
{
    /// <summary>
    /// Runs a window on its own STA thread with its own dispatcher. The constructor returns once the
    /// window exists; the thread ends when the window is closed.
    /// </summary>
    public class DispatcherThread
    {
        public DispatcherThread(Func<Window> createWindow, string name)
        {
            using (var created = new ManualResetEventSlim())
            {
                Thread = new Thread(() =>
                {
                    try
                    {
                        Window = createWindow();
                        Window.Closed += (s, e) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    }
                    finally
                    {
                        created.Set();
                    }
                    Dispatcher.Run();
                });
                Thread.Name = name;
                Thread.IsBackground = true;
                Thread.SetApartmentState(ApartmentState.STA);
                Thread.Start();
                created.Wait();
            }
        }

        public Thread Thread { get; }

        public Window Window { get; private set; }

        /// <summary>
        /// Closes the window on its own thread without waiting.
        /// </summary>
        public void Close()
        {
            Window?.Dispatcher.InvokeAsync(() => Window.Close());
        }
    }

    /// <summary>
    /// DispatcherThread for a window type with a parameterless constructor.
    /// </summary>
    public class DispatcherWindowThread<T> : DispatcherThread where T : Window, new()
    {
        public DispatcherWindowThread(string name) : base(() => new T(), name)
        {
        }

        public new T Window => (T)base.Window;
    }
}
