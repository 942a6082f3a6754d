/*
 * Waits for a batch holding at least one signal and takes the first as the context's StopSignal.
 * It then moves to SlowingDownState when PharmaSlowDownAtFirstDefect is set, otherwise to
 * WaitForGoodRepeatState. StopSignal is cleared at construction and on each entry. Leaving passes
 * RepeatStop to Queue.Remove, the type StopBackwardsState.Consume tags signals with.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Queue;
using JalbeNix.Signaling.Signals;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using JalbeNix.Signaling.Interface;

namespace JalbeNix.Signaling.Processing.PharmaReverse
{
    internal class WaitForFirstDefectState : IPharmaReverseStrategyState
    {
        private PharmaReverseStrategy m_context;

        public WaitForFirstDefectState(PharmaReverseStrategy context)
        {
            m_context = context;
            m_context.StopSignal = null;
        }
        private IInspectionService inspectionService
        {
            get
            {
                return ServiceExtensions.Services<IServiceAccessor>(ServiceType.InspectionService) as IInspectionService;
            }
        }
        private IPlacementSettings placementSettings
        {
            get
            {
                // Settings are fetched on each access, so a change to PharmaSlowDownAtFirstDefect
                // applies at the next defect.
                return ServiceExtensions.Settings<IPlacementSettings>(SettingsType.Placement);
            }
        }
        public void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {

            if (signals.Length > 0)
            {
                // Only the first signal of the batch becomes the stop target; the others are not
                // looked at here.
                m_context.StopSignal = signals[0];
                if (placementSettings.PharmaSlowDownAtFirstDefect)
                {
                    m_context.CurrentState = m_context.m_slowingDownState;
                }
                else
                {
                    m_context.CurrentState = m_context.m_waitForGoodRepeatState;
                }

            }

        }

        public void Reset()
        {

        }

        public int MachineStopped(double targetPos)
        {
            return 0; ;
        }

        public void EnterState()
        {
            m_context.StopSignal = null;
        }

        public void ExitState()
        {
            ((ISignalQueue)m_context.Queue).Remove(SignalTypes.RepeatStop);
        }


    }
}
