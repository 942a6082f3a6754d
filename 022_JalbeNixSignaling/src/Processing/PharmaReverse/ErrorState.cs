/*
 * State entered from StopBackwardsState when the context has no StopSignal. Every hook is empty
 * and MachineStopped reports zero consumed signals. Once the context is here, signal batches and
 * machine stops change nothing until something else assigns a new state.
 */
using System.Timers;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary;
using JalbeNix.Signaling.Queue;
using JalbeNix.Signaling.Signals;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing.PharmaReverse
{
    internal class ErrorState : IPharmaReverseStrategyState
    {
        public void EnterState()
        {
        }

        public void ExitState()
        {
        }

        public int MachineStopped(double targetPos)
        {
            return 0;
        }

        public void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {
        }

        public void Reset()
        {
        }
    }


}
