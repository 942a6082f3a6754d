/*
 * Owns a QLinkSignalQueue that is rebuilt each time the rewinder target syncs, and publishes the
 * new signals through SignalsCreatedAfterSync. Initialize must run after the settings, roll
 * counter, signal output and license service are registered. Only when all of them resolve does it
 * create the queue and subscribe. With a rewinder license it also marks signals Set when the
 * output reports reaching them. The lookup methods need a successful Initialize first, because
 * they use the queue.
 */
using Brilato.Licensing;
using JalbeNix.QLink.UI;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Interface;
using JalbeNix.Utils;
using System;
using System.Linq;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Signals;
using TubeContracts.Infrastructure;
using TubeContracts.QLink;
using TubeSystem;
using TubeSystem.Objects;
using TubeWpfControls;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace JalbeNix.QLink.Services
{
    public class QLinkSignalService : IQLinkSignalService, IInitializableService
    {
        private QLinkSignalQueue m_Queue;

        private IIOControlSettings m_IOControlSettings;
        private IRollSettings m_RollSettings;
        private IRollCounterReadService m_RollCounter;
        private ISignalOutput m_SignalOutput;

        /// <summary>
        /// Resolved from the registry on every access rather than cached.
        /// </summary>
        private Brilato.Licensing.ILicenseService m_License => ServiceExtensions.Services[ServiceType.LicenseService] as Brilato.Licensing.ILicenseService;

        public QLinkSignalService()
        {
            // Constructing the service is enough to place it in the registry.
            ServiceExtensions.Register(this);
        }

        public bool Initialized
        {
            get
            {
                return (m_IOControlSettings != null &&
                       m_RollSettings != null &&
                       m_RollCounter != null &&
                       m_SignalOutput != null &&
                       m_License != null);
            }
        }

        public ServiceType ServiceType
        {
            get
            {
                return ServiceType.QLinkSignalService;
            }
        }

        public void Initialize()
        {
            m_IOControlSettings = ServiceExtensions.Settings[SettingsType.IOControlSettings] as IIOControlSettings;
            m_RollSettings = ServiceExtensions.Settings[SettingsType.RollSettings] as IRollSettings;
            m_RollCounter = ServiceExtensions.Services[ServiceType.RollCounterReadService] as IRollCounterReadService;
            m_SignalOutput = ServiceExtensions.Services[ServiceType.SignalOutput] as ISignalOutput;

            if (this.Initialized)
            {
                // MaxRepeatsPerRoll sets only the initial capacity; the list can grow beyond it.
                m_Queue = new QLinkSignalQueue(m_RollSettings.MaxRepeatsPerRoll);

                QLinkRewinder.TargetSynced += (Invoker<RewinderDefectsData, IRollTicket, int>)new Action<RewinderDefectsData, IRollTicket, int>(OnTargetSynced);

                if (m_License.IsQLinkRewinder())
                {
                    m_SignalOutput.SignalReached += OnSignalReached;
                }
            }
        }

        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check.
        /// </summary>
        public event Action ClearSignalsRequested = () => { };

        public event Action<IQLinkSignal[], int, IRepeatConfig> SignalsCreatedAfterSync = (d, p, r) => { };

        public void Clear()
        {
            m_Queue?.Clear();
            log.Info("Signals cleared.");
        }

        public bool HasSignal(double position)
        {
            // Repeat is a whole number compared exactly with position, so 12.5 never matches.
            return m_Queue.FirstOrDefault(p => p.Repeat == position) != null;
        }

        public IQLinkSignal FindNextSignal(double position)
        {
            // The queue enumerates in ascending repeat order, so this returns the nearest later
            // signal that is neither set nor skipped.
            return m_Queue.FirstOrDefault(p => p.Repeat > position && !p.Set && !p.Skipped);
        }

        public void LogSignals() => m_Queue.LogSignals();

        private void OnSignalReached(ISignal s)
        {
            IQLinkSignal signal = m_Queue.FirstOrDefault(p => p.Repeat == s.Repeat);
            if (signal != null)
                signal.Set = true;
        }

        /// <summary>
        /// Subscribers are told to clear first, then the queue is rebuilt. The array passed on is a
        /// snapshot of the rebuilt queue.
        /// </summary>
        private void OnTargetSynced(RewinderDefectsData defectsData, IRollTicket roll, int syncPos)
        {
            ClearSignalsRequested();
            Clear();
            m_Queue.PopulateQueue(defectsData, roll.RepeatConfig.LaneCount);
            SignalsCreatedAfterSync(m_Queue.ToArray(), syncPos, roll.RepeatConfig);
        }

        public void Skip(double defectPosition)
        {
            foreach (var sig in m_Queue.Where(p => p.Repeat == defectPosition))
            {
                // The flag toggles, so calling Skip twice at the same position restores the
                // signal.
                sig.Skipped = !sig.Skipped;
            }
        }

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    }
}
