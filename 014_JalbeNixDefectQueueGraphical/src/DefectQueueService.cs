using System;
using System.Collections.Generic;
using System.Linq;
using JalbeNix.DefectQueue.Graphical;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace JalbeNix.DefectQueue
{
    /// <summary>
    /// The defect queue: every inspected repeat with a defect is queued, and the graphical defect
    /// queue window shows the queue as the web carries it to the target, where the operator
    /// selects, teaches or skips its defects. The window is made on the first Show.
    /// </summary>
    public class DefectQueueService : IInitializableService, IDefectQueueService
    {
        private readonly List<IDefect> m_Defects = new List<IDefect>();
        // Typed object, so the service loads where WPF does not run (the start makes it there
        // too); only the methods that reach the window need WPF, and they run once it exists.
        private object m_Window;
        private IInspectionService m_InspectionService;
        private ILicenseService m_LicenseService;
        private bool m_CanSelectDefect;

        public DefectQueueService()
        {
            ServiceExtensions.Register(this);
        }

        public event Action ClearDefectAndRewinderControlQueuesRequested = () => { };

        public event Action<IDefect, DefectSelectionAction> DefectSelected = (d, a) => { };

        public event Action Released = () => { };

        public event Action Hidden = () => { };

        public event Action<bool> CanSelectDefectChanged = b => { };

        public ServiceType ServiceType => ServiceType.DefectQueue;

        public bool Initialized => m_InspectionService != null && m_LicenseService != null;

        public bool IsLicensed => m_LicenseService != null && m_LicenseService.IsLicenseFeatureEnabled(Licenses.PlacementQueueAndDefectQueueWindow);

        public bool CanSelectDefect
        {
            get { return m_CanSelectDefect; }
            set
            {
                if (value != m_CanSelectDefect)
                {
                    m_CanSelectDefect = value;
                    CanSelectDefectChanged(value);
                }
            }
        }

        private GraphicalDefectQueueWindow Window => (GraphicalDefectQueueWindow)m_Window;

        private static IDefectQueueSettings Settings => ServiceExtensions.Settings[SettingsType.DefectQueue] as IDefectQueueSettings;

        public void Initialize()
        {
            m_InspectionService = ServiceExtensions.Services[ServiceType.Inspection] as IInspectionService;
            m_LicenseService = ServiceExtensions.Services[ServiceType.License] as ILicenseService;
            if (Initialized)
            {
                m_InspectionService.RepeatInspected += OnRepeatInspected;
            }
        }

        /// <summary>
        /// Queues the repeat if its inspection found a defect; defects the window has marked for
        /// removal leave the queue.
        /// </summary>
        private void OnRepeatInspected(RegisteredRepeat repeat, InspectionResult result)
        {
            if (result == null || !result.IsDefective)
            {
                return;
            }
            lock (m_Defects)
            {
                m_Defects.RemoveAll(d => d.Remove);
                m_Defects.Add(new Defect(repeat, result));
            }
        }

        /// <summary>
        /// Shows the window when the queue is licensed and its settings say so; its strip runs
        /// while inspection is on.
        /// </summary>
        public void Show(bool machineStopped, bool inspectionEnabled)
        {
            if (!IsLicensed || Settings == null || !Settings.Show)
            {
                return;
            }
            if (m_Window == null)
            {
                m_Window = CreateWindow();
            }
            ShowWindow(machineStopped, inspectionEnabled);
        }

        public void Hide()
        {
            if (m_Window != null)
            {
                HideWindow();
            }
            Hidden();
        }

        public void Minimize()
        {
            if (m_Window != null)
            {
                MinimizeWindow();
            }
        }

        /// <summary>
        /// A new roll: the selection starts over.
        /// </summary>
        public void Reset()
        {
            if (m_Window != null)
            {
                ResetWindow();
            }
        }

        public IDefect[] GetDefects()
        {
            lock (m_Defects)
            {
                return m_Defects.ToArray();
            }
        }

        public void SkipNextDefectToBePlaced()
        {
            if (m_Window != null)
            {
                SkipInWindow();
            }
        }

        /// <summary>
        /// Empties the queue (inspection switched off).
        /// </summary>
        public void ResetQueue()
        {
            lock (m_Defects)
            {
                m_Defects.Clear();
            }
            if (m_Window != null)
            {
                CleanWindow();
            }
        }

        public bool InDefectQueue(long processedLine)
        {
            lock (m_Defects)
            {
                return m_Defects.Any(d => d.ProcessedLines == processedLine);
            }
        }

        // The methods below reach the window; they run only once it exists.

        private object CreateWindow()
        {
            var window = new GraphicalDefectQueueWindow();
            window.Control.DefectList = m_Defects;
            window.DefectSelected += (d, a) => DefectSelected(d, a);
            window.Released += () => Released();
            return window;
        }

        private void ShowWindow(bool machineStopped, bool inspectionEnabled)
        {
            Window.Control.MachineStopped = machineStopped;
            if (inspectionEnabled)
            {
                Window.Control.StartUpdateTimer();
            }
            Window.Control.VisualRestore();
            Window.Show();
        }

        private void HideWindow()
        {
            Window.Dispatcher.Invoke(() =>
            {
                Window.Control.StopUpdateTimer();
                Window.Hide();
            });
        }

        private void MinimizeWindow()
        {
            Window.Dispatcher.InvokeAsync(() => Window.Control.VisualMinimize());
        }

        private void ResetWindow()
        {
            Window.Dispatcher.InvokeAsync(() => Window.Control.Reset());
        }

        private void SkipInWindow()
        {
            Window.Dispatcher.InvokeAsync(() => Window.Control.SkipNextDefectToBePlaced());
        }

        private void CleanWindow()
        {
            Window.Dispatcher.InvokeAsync(() => Window.Control.Clean());
        }
    }
}
