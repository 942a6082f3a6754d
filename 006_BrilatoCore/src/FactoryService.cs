/*
 * Shares factory counters between TubeScan and a separate factory settings process, storing them
 * as named window properties on TubeScan's main window through user32 SetProp, GetProp and
 * RemoveProp. The mode is fixed in the constructor: server when the entry assembly is named
 * TubeScan, client otherwise. A DispatcherTimer updates Running every five seconds. The server
 * looks for the "FactoryService" mark that a client sets and for a running "TS Factory Settings"
 * process, and removes the mark if that process is gone. The client checks whether a TubeScan
 * process is found. Setting Running to true first zeroes every FactoryData counter.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using JalbeNix.ServiceRegistry;
using TubeContracts.Pattern;
using TubeContracts.Infrastructure;
using System.Windows.Threading;

namespace Brilato.Core
{
    public class FactoryService : NotifyPropertyChanged, IService, IFactoryService
    {
        bool m_Server;
        public FactoryService()
        {
            TubeCore.ServiceRegistry.Register(this);
            if (Assembly.GetEntryAssembly().GetName().Name == "TubeScan")
            {
                m_Server = true;
            }
            // Tick fires on the dispatcher of the creating thread. The first check comes five
            // seconds after start.
            m_Timer.Tick += OnTimer;
            m_Timer.Interval = TimeSpan.FromSeconds(5);
            m_Timer.Start();
        }

        bool m_Running;
        public bool Running
        {
            get => m_Running;
            set
            {
                if (value != m_Running)
                {
                    // Reset runs before the flag changes, and writes zeros through MainWindow.
                    if(value)
                    {
                        Reset();
                    }
                    m_Running = value;
                    NotifyPropertyChange(nameof(Running));
                }
            }
        }

        public void Reset()
        {
            // Every FactoryData member name becomes a key whose value is set to 0.
            foreach(FactoryData v in Enum.GetValues(typeof(FactoryData)))
            {
                this[v] = 0;
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetProp(IntPtr hWnd, string lpString, IntPtr hData);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr GetProp(IntPtr hWnd, string lpString);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr RemoveProp(IntPtr hWnd, string lpString);

        public JalbeNix.ServiceRegistry.ServiceType ServiceType => ServiceType.Services_Factory;

        DispatcherTimer m_Timer = new DispatcherTimer();
        void OnTimer(object sender, EventArgs e)
        {
            if (m_Server)
            {
                // The mark is set only by a client locating this window.
                Running = GetProp(MainWindow, "FactoryService") != IntPtr.Zero;
                if (Running)
                {
                    var processes = Process.GetProcessesByName("TS Factory Settings");
                    if ((processes == null) || (processes.Length == 0))
                    {
                        Running = false;
                        RemoveProp(MainWindow, "FactoryService");
                    }
                }
                return;
            }
            else
            {
                Running = TubeScanProcess != null;
            }
        }

        public IntPtr MainWindow
        {
            get
            {
                return TubeScanProcess?.MainWindowHandle ?? IntPtr.Zero;
            }
        }

        public Process TubeScanProcess
        {
            get
            {
                if (m_Server)
                {
                    return Process.GetCurrentProcess();
                }
                // Client mode: returns the first TubeScan process that is still alive, has a main
                // window, and whose main module is TubeScan.exe. Access errors skip that process.
                Process[] processes = Process.GetProcessesByName("TubeScan");

                foreach (Process process in processes)
                {
                    if (process.HasExited)
                        continue;
                    if (process.MainWindowHandle == IntPtr.Zero)
                        continue;
                    try
                    {
                        if (process.MainModule.ModuleName != "TubeScan.exe")
                            continue;
                    }
                    catch (Win32Exception)
                    {
                        continue;
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    // Marks the window on every read. This includes reads made through MainWindow
                    // and the indexers.
                    SetProp(process.MainWindowHandle, "FactoryService", (IntPtr)1);
                    return process;
                }
                return null;
            }
        }

        /// <summary>
        /// The enum member name is used as the property key.
        /// </summary>
        public long this[FactoryData key] 
        {
            get => this[key.ToString()];
            set => this[key.ToString()] = value;
        }

        public long this[string key] 
        { 
            get
            {
                // GetProp returns zero for a key that was never set, so unset counters read as 0.
                return (long)GetProp(MainWindow, key);
            }
            set
            {
                SetProp(MainWindow, key, (IntPtr)value);
            }
        }
        
    }
}
