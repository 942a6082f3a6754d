/*
 * Waits after a defect until the inspection service reports a repeat with defect type OK, then
 * moves to SlowingDownState on the next signal batch. The RepeatInspected subscription runs from
 * EnterState to ExitState, and Dispose also unsubscribes. The event only sets a flag, so the state
 * change happens in ProcessSignals rather than inside the event handler.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Queue;
using System;
using TubeContracts.Enums;
using TubeContracts.Inspection;
namespace JalbeNix.Signaling.Processing.PharmaReverse
{
    using Signals;
    using System.Timers;
    using TubeContracts.Configuration;

    internal class WaitForGoodRepeatState : IPharmaReverseStrategyState, IDisposable
    {
        private PharmaReverseStrategy m_context;

        private bool m_foundGood = false;

        public WaitForGoodRepeatState(PharmaReverseStrategy context)
        {
            m_context = context;
        }

        private IInspectionService inspectionService
        {
            get
            {
                return ServiceExtensions.Services<IServiceAccessor>(ServiceType.InspectionService) as IInspectionService;
            }
        }

        public void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {
            if (m_foundGood)
            {
                m_context.CurrentState = m_context.m_slowingDownState;
            }
        }

        public void Reset()
        {
        }

        private void OnRepeatInspected(RegisteredRepeat arg1, InspectionResult arg2)
        {
            if (arg2.DefectType == InspectionDefectType.OK)
            {
                // Stays true until the next EnterState clears it, so an earlier good repeat does
                // not count for a new wait.
                m_foundGood = true;
            }

        }

        public void EnterState()
        {
            m_foundGood = false;
            inspectionService.RepeatInspected += OnRepeatInspected;
        }

        public int MachineStopped(double targetPos)
        {
            return 0;
        }

        public void ExitState()
        {
            // The service is fetched again here. Unsubscribing only takes effect if this returns
            // the same instance EnterState subscribed to.
            inspectionService.RepeatInspected -= OnRepeatInspected;
        }
        public void Dispose()
        {
            inspectionService.RepeatInspected -= OnRepeatInspected;
        }
    }
}
