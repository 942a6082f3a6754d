using System;
using System.Linq;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Queue;
using JalbeNix.Signaling.Signals;
using NLog;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing
{
    /// <summary>
    /// An output strategy: it holds a consumer bit in the queue and drives its pin from the signals
    /// of its types. Its position runs TargetDistanceRepeats plus ProcessingDistanceRepeats behind
    /// the camera; it sees the signals that stop up to LookAheadRepeats ahead of that position.
    /// </summary>
    abstract class BaseSignalStrategy : ISignalStrategy
    {
        private readonly ISignalQueueInternal m_Queue;

        protected BaseSignalStrategy(SignalTypes types, ISignalQueue queue, IIOStrategy pin)
        {
            Types = types;
            m_Queue = (ISignalQueueInternal)queue;
            Pin = pin;
            ConsumerID = m_Queue.RegisterConsumer();
        }

        public SignalTypes Types { get; }

        public uint ConsumerID { get; }

        public IIOStrategy Pin { get; }

        internal ISignalQueueInternal Queue => m_Queue;

        protected static ISignalQueueSettings Settings => ServiceExtensions.Settings<ISignalQueueSettings>(SettingsType.SignalQueue);

        /// <summary>Called when a signal sets the output.</summary>
        internal Action<ISignal> Reached = s => { };

        public abstract Logger Log { get; }

        public abstract double TargetDistanceRepeats { get; }

        public abstract double ProcessingDistanceRepeats { get; }

        protected internal virtual double LookAheadRepeats => 0;

        public abstract void ProcessSignals(double currentPosition, InspectionSignal[] signals);

        public void Process(double position)
        {
            double strategyPosition = position - TargetDistanceRepeats - ProcessingDistanceRepeats;
            InspectionSignal[] signals = m_Queue.GetSignals(strategyPosition + LookAheadRepeats, ConsumerID, out _);
            // Signals of other types are not for this strategy; a strategy without types takes all.
            foreach (InspectionSignal other in signals.Where(s => Types != SignalTypes.None && (s.Types & Types) == 0))
            {
                other.SetConsumed(ConsumerID);
            }
            ProcessSignals(strategyPosition, signals.Where(s => !WasConsumed(s)).ToArray());
        }

        internal bool WasConsumed(InspectionSignal signal) => signal.WasConsumed(ConsumerID);

        internal void SetConsumed(InspectionSignal signal)
        {
            signal.SetConsumed(ConsumerID);
            Log.Trace("Consumed {0} for {1}", signal, GetType().Name);
        }

        /// <summary>
        /// Of several signals at one stop position only the first is kept; the others are consumed.
        /// </summary>
        protected void ConsumeDuplicates(InspectionSignal[] signals)
        {
            for (int i = 1; i < signals.Length; i++)
            {
                if (!WasConsumed(signals[i]) && signals[i].StopPosition == signals[i - 1].StopPosition)
                {
                    SetConsumed(signals[i]);
                }
            }
        }

        internal virtual string AttributesValues => string.Format("Types: {0}, ConsumerID: {1}, Pin: {2}", Types, ConsumerID, Pin.StrategyType);
    }

    /// <summary>
    /// Sets the pin when a signal reaches the target and resets it SignalDurationRepeats later.
    /// Immediate signals fire at the camera; toggling flips the pin at each signal instead.
    /// </summary>
    class DefectFoundSignalStrategy : BaseSignalStrategy
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private readonly bool m_Immediate;
        private readonly bool m_Toggling;
        private double m_ResetPosition = double.NaN;
        private bool m_Toggled;

        public DefectFoundSignalStrategy(SignalTypes types, ISignalQueue queue, IIOStrategy pin, bool immediate = false, bool toggling = false)
            : base(types, queue, pin)
        {
            m_Immediate = immediate;
            m_Toggling = toggling;
        }

        public override Logger Log => log;

        public override double TargetDistanceRepeats => m_Immediate ? 0 : Settings.DistanceToTargetRepeats;

        public override double ProcessingDistanceRepeats => 0;

        public override void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {
            foreach (InspectionSignal signal in signals)
            {
                SetConsumed(signal);
                m_Toggled = !m_Toggled;
                if (m_Toggling && !m_Toggled)
                {
                    Pin.Reset();
                }
                else
                {
                    Pin.Set(1, signal);
                    m_ResetPosition = signal.StopPosition + Settings.SignalDurationRepeats;
                }
                Reached(signal);
            }

            if (!m_Toggling && currentPosition >= m_ResetPosition)
            {
                m_ResetPosition = double.NaN;
                Pin.Reset();
            }
        }
    }
}
