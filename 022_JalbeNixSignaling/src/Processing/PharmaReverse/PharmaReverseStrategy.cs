using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Processing.PharmaReverse;
using JalbeNix.Signaling.Signals;
using NLog;
using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing
{
    /// <summary>
    /// Pharma reverse: the web runs forward until the first defect, slows down, waits for a good
    /// repeat, then reverses and stops with the defect at the target. The states do the work; this
    /// context holds the pins, the stop signal and the current state.
    /// </summary>
    class PharmaReverseStrategy : BaseSignalStrategy
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private IPharmaReverseStrategyState m_CurrentState;

        internal readonly IPharmaReverseStrategyState m_waitForFirstDefectState;
        internal readonly IPharmaReverseStrategyState m_slowingDownState;
        internal readonly IPharmaReverseStrategyState m_waitForGoodRepeatState;
        internal readonly IPharmaReverseStrategyState m_stopBackwardsState;
        internal readonly IPharmaReverseStrategyState m_errorState;

        public PharmaReverseStrategy(SignalTypes types, ISignalQueue queue, IIOStrategy slowDownPin, IIOStrategy finalStopPin, IIOStrategy reversePin)
            : base(types, queue, slowDownPin)
        {
            SlowDownPin = slowDownPin;
            FinalStopPin = finalStopPin;
            ReversePin = reversePin;
            m_errorState = new ErrorState();
            m_stopBackwardsState = new StopBackwardsState(this);
            m_waitForGoodRepeatState = new WaitForGoodRepeatState(this);
            m_slowingDownState = new SlowingDownState(this);
            m_waitForFirstDefectState = new WaitForFirstDefectState(this);
            CurrentState = m_waitForFirstDefectState;
        }

        public IIOStrategy SlowDownPin { get; }

        public IIOStrategy FinalStopPin { get; }

        public IIOStrategy ReversePin { get; }

        /// <summary>The defect the web is brought back to.</summary>
        internal InspectionSignal StopSignal { get; set; }

        /// <summary>Setting it leaves the old state and enters the new one.</summary>
        internal IPharmaReverseStrategyState CurrentState
        {
            get { return m_CurrentState; }
            set
            {
                m_CurrentState?.ExitState();
                m_CurrentState = value;
                Log.Info("Pharma reverse state: {0}", value.GetType().Name);
                value.EnterState();
            }
        }

        public override Logger Log => log;

        public override double TargetDistanceRepeats => 0;

        public override double ProcessingDistanceRepeats => 0;

        public override void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {
            CurrentState.ProcessSignals(currentPosition, signals);
        }

        /// <summary>Called when the machine has stopped; returns how many signals were consumed.</summary>
        public int MachineStopped(double targetPos) => CurrentState.MachineStopped(targetPos);
    }
}
