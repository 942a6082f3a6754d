/*
 * Prepares the slow-down output before reversing, then hands over to StopBackwardsState on the
 * first signal batch after entry. Whether it touches the slow-down pin depends on
 * PharmaAccelerateOnReverse: when off, entry sets the pin at 0; when on, exit resets it. Machine
 * stops report zero consumed signals.
 */
using TubeContracts.Configuration;
using TubeContracts.Enums;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Queue;

namespace JalbeNix.Signaling.Processing.PharmaReverse
{
    using JalbeNix.Signaling.Interface;
    using JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary;
    using JalbeNix.Signaling.Signals;

    internal class SlowingDownState : IPharmaReverseStrategyState
    {
        private double m_startPosition;
        private PharmaReverseStrategy m_context;
        private NullSignal m_nullSignal = new NullSignal();
        private ISignalQueueSettings m_settings = ServiceExtensions.Settings<ISignalQueueSettings>(SettingsType.Queue);
        private IPlacementSettings m_placementSettings = ServiceExtensions.Settings<IPlacementSettings>(SettingsType.Placement);

        public SlowingDownState(PharmaReverseStrategy context)
        {
            m_context = context;
        }

        public void EnterState()
        {

            // Nothing else assigns m_startPosition, so the check in ProcessSignals always holds
            // and the first call after entry switches state.
            m_startPosition = double.MinValue;
            if (!m_placementSettings.PharmaAccelerateOnReverse)
            {
                m_context.SlowDownPin.Set(0, m_nullSignal);
            }
        }

        public void ExitState()
        {
            Reset();
        }

        public void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {
            if (m_startPosition == double.MinValue)
            {
                m_context.CurrentState = m_context.m_stopBackwardsState;
            }
        }


        public void Reset()

        {
            // With acceleration on, the pin is left for StopBackwardsState.HandleSlowDown to
            // drive, so it is only reset here. With acceleration off, entry has already set it.
            if (m_placementSettings.PharmaAccelerateOnReverse)
            {
                m_context.SlowDownPin.Reset();
            }
        }

        public int MachineStopped(double targetPos)
        {

            return 0;


        }

    }
}
