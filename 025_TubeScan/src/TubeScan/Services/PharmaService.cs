using System;
using System.Collections.Generic;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Inspection;
using TubeContracts.Pattern;

namespace TubeScan.Services
{
    /// <summary>
    /// Pharma reverse on the inspection side (IOControlSettings.RewindHandling PharmaReverseEnabled):
    /// the web runs forward until a defect is found, the signal strategy stops it and runs it back to
    /// the defect, then it runs forward again. This service follows it: the state shown to the
    /// operator, the repeats the operator has accepted (they are not inspected again), and the
    /// rewind, seen on the camera stripes as a signal (encoder) line below the furthest one reached.
    /// While the web is back there the repeat count waits for resync; once it has caught up, the roll
    /// map is reset from the repeat it stands at and the next repeat is inspected again.
    /// </summary>
    class PharmaService : IPharmaService, IInitializableService
    {
        private readonly object m_Lock = new object();
        private readonly HashSet<int> m_Accepted = new HashSet<int>();
        private IIOControlSettings m_IOControlSettings;
        private ICameraInfoService m_CameraInfo;
        private IInspectionService m_InspectionService;
        private PharmaState m_State = PharmaState.WaitingForDefect;
        private bool m_Rewinding;
        private uint m_NotFlashedStripes;
        private bool? m_PendingReset;

        public PharmaService()
        {
            this.Register();
        }

        public event Action<object, TypedEventArgs<PharmaState>> StateChanged = (s, e) => { };

        public event Action<InspectedRepeatInfo, long> OnRewindStart = (r, l) => { };

        public event Action<InspectedRepeatInfo, long> OnRewindStop = (r, l) => { };

        public event Action<int> RollMapReset = r => { };

        public ServiceType ServiceType => ServiceType.Pharma;

        public bool Initialized => m_InspectionService != null;

        public bool Enabled => m_IOControlSettings?.RewindHandling == RewindHandling.PharmaReverseEnabled;

        public PharmaState PharmaState => m_State;

        public bool Rewinding => m_Rewinding;

        /// <summary>The repeat count waits for resync while the web is back (rewinding).</summary>
        public bool WaitingForReSync => m_Rewinding;

        /// <summary>
        /// The stripes the camera took while the web was back behind its furthest line.
        /// </summary>
        public uint NotFlashedStripesCount => m_NotFlashedStripes;

        public void Initialize()
        {
            if (Initialized) return;
            m_IOControlSettings = ServiceExtensions.Settings[SettingsType.IOControl] as IIOControlSettings;
            m_CameraInfo = ServiceExtensions.Services[ServiceType.CameraInfo] as ICameraInfoService;
            var inspectionService = ServiceExtensions.Services[ServiceType.Inspection] as IInspectionService;
            if (m_IOControlSettings == null || m_CameraInfo == null || inspectionService == null) return;
            m_CameraInfo.AcquiredLine += OnAcquiredLine;
            inspectionService.RepeatInspected += OnRepeatInspected;
            m_InspectionService = inspectionService;
        }

        /// <summary>
        /// A repeat the operator has accepted is not inspected again.
        /// </summary>
        public bool CanInspect(int repeatIndex)
        {
            lock (m_Lock) return !m_Accepted.Contains(repeatIndex);
        }

        /// <summary>
        /// Accepts the repeat, or takes the acceptance back; outside pharma reverse there is nothing to toggle.
        /// </summary>
        public bool? ToggleAccept(int repeatIndex)
        {
            if (!Enabled) return null;
            lock (m_Lock)
            {
                if (m_Accepted.Remove(repeatIndex)) return false;
                m_Accepted.Add(repeatIndex);
                return true;
            }
        }

        /// <summary>
        /// Done when the next repeat has been inspected, so the repeat in hand still finishes in the
        /// old state; resetAll also forgets the accepted repeats.
        /// </summary>
        public void DelayedReset(bool resetAll = true)
        {
            lock (m_Lock) m_PendingReset = (m_PendingReset ?? false) || resetAll;
        }

        private void OnRepeatInspected(RegisteredRepeat repeat, JalbeNix.ServiceRegistry.InspectionResult result)
        {
            bool? reset;
            lock (m_Lock)
            {
                reset = m_PendingReset;
                m_PendingReset = null;
                if (reset == true) m_Accepted.Clear();
                if (reset != null)
                {
                    m_Rewinding = false;
                    m_NotFlashedStripes = 0;
                }
            }
            if (reset != null)
            {
                SetState(PharmaState.WaitingForDefect);
                return;
            }
            if (!Enabled || m_Rewinding || !result.Inspected) return;
            if (m_State == PharmaState.WaitingForReinspection)
                SetState(PharmaState.WaitingForDefect);
            if (m_State == PharmaState.WaitingForDefect && result.HasError)
                SetState(PharmaState.DefectFoundWaitingForStop);
        }

        private void OnAcquiredLine(CameraStripeInfo stripe)
        {
            if (!Enabled) return;
            if (stripe.SignalLine < m_CameraInfo.MaxSignalLine)
            {
                m_NotFlashedStripes++;
                if (m_Rewinding) return;
                m_Rewinding = true;
                SetState(m_State == PharmaState.DefectFoundWaitingForStop ? PharmaState.DefectFoundRewinding : PharmaState.NoDefectRewinding);
                OnRewindStart(m_InspectionService.LastInspectedRepeat, stripe.SignalLine);
            }
            else if (m_Rewinding)
            {
                m_Rewinding = false;
                var repeat = m_InspectionService.LastInspectedRepeat;
                OnRewindStop(repeat, stripe.SignalLine);
                RollMapReset(repeat.RepeatIndex);
                SetState(PharmaState.WaitingForReinspection);
            }
        }

        private void SetState(PharmaState state)
        {
            if (m_State == state) return;
            m_State = state;
            StateChanged(this, new TypedEventArgs<PharmaState>(state));
        }
    }
}
