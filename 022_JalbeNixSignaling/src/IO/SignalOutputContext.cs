/*
 * Runs the output strategies. Initialize fetches the queue, I/O control and camera-info services.
 * Each acquired camera stripe is then turned into a position in repeats and passed through Process
 * to every registered strategy, after which signals consumed by all consumers leave the queue.
 * RegisterStrategy builds strategies through StrategyFactory and forwards their Reached callbacks
 * to SignalReached, and it needs Initialize first because the base strategy constructor registers
 * a consumer on the queue it is given. Every access to the strategy list is under its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Factory;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Processing;
using JalbeNix.Signaling.Queue;
using NLog;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;

namespace JalbeNix.Signaling.IO
{
    /// <summary>
    /// The signal output service: at every acquired stripe it hands the web position to the
    /// registered strategies, then drops the signals all of them have consumed.
    /// </summary>
    public class SignalOutputContext : ISignalOutput, IInitializableService
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly List<BaseSignalStrategy> m_Strategies = new List<BaseSignalStrategy>();
        private ISignalQueueInternal m_Queue;
        private IIOControlService m_IOControl;
        private ICameraInfoService m_CameraInfo;

        public SignalOutputContext()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.SignalOutput;

        /// <summary>
        /// Camera info is not required here: without it no stripes arrive, and Process runs only
        /// when called directly.
        /// </summary>
        public bool Initialized => m_Queue != null && m_IOControl != null;

        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event Action<ISignal> SignalReached = s => { };

        public void Initialize()
        {
            // Once the queue and I/O control have been found, later calls return here instead of
            // subscribing OnAcquiredLine again.
            if (Initialized)
            {
                return;
            }
            m_Queue = ServiceExtensions.Services[ServiceType.SignalQueue] as ISignalQueueInternal;
            m_IOControl = ServiceExtensions.Services[ServiceType.IOControl] as IIOControlService;
            m_CameraInfo = ServiceExtensions.Services[ServiceType.CameraInfo] as ICameraInfoService;
            if (m_CameraInfo != null)
            {
                m_CameraInfo.AcquiredLine += OnAcquiredLine;
            }
        }

        private void OnAcquiredLine(CameraStripeInfo stripe)
        {
            // Settings are read for each stripe. Without signal-queue settings the stripe is
            // skipped, since the line-to-repeat conversion comes from them.
            var settings = ServiceExtensions.Settings<ISignalQueueSettings>(SettingsType.SignalQueue);
            if (settings != null)
            {
                Process(settings.SignalLineToRepeat(stripe.SignalLine));
            }
        }

        /// <summary>Drives the outputs for the web at the given position in repeats.</summary>
        public void Process(double position)
        {
            lock (m_Strategies)
            {
                foreach (var strategy in m_Strategies)
                {
                    strategy.Process(position);
                }
                // RemoveConsumed runs only after every strategy has had its turn at this position,
                // so a signal is dropped once all consumer bits are set on it.
                m_Queue.RemoveConsumed();
            }
        }

        public ISignalStrategy RegisterStrategy(SignalTypes types, SignalOutputStrategies strategy, IOStrategies io)
        {
            var created = StrategyFactory.Create(types, strategy, io, m_Queue, m_IOControl);
            // The lambda reads SignalReached when it is called, so handlers added after
            // registration are still raised.
            created.Reached = s => SignalReached(s);
            lock (m_Strategies)
            {
                m_Strategies.Add(created);
            }
            log.Info("Registered {0}: {1}", created.GetType().Name, created.AttributesValues);
            return created;
        }

        public void UnregisterAllStrategies()
        {
            lock (m_Strategies)
            {
                foreach (var strategy in m_Strategies)
                {
                    // Pins are reset first so no output stays driven once its strategy is gone.
                    // Unregistering clears the strategy's consumer bit from the queue's mask and
                    // from the queued signals.
                    strategy.Pin.Reset();
                    m_Queue.UnregisterConsumer(strategy.ConsumerID);
                }
                m_Strategies.Clear();
            }
        }

        public ISignalStrategy[] GetStrategies(SignalTypes types)
        {
            lock (m_Strategies)
            {
                // A strategy matches when it shares any type bit with the requested types.
                return m_Strategies.Where(s => (s.Types & types) != 0).ToArray<ISignalStrategy>();
            }
        }
    }
}
