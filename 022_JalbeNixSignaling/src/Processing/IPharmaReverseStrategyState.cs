/*
 * Contract shared by the reverse-strategy states: per-batch signal processing, reset, entry and
 * exit hooks, and machine-stop handling.
 */
using JalbeNix.Signaling.Signals;
using TubeContracts.Configuration;

namespace JalbeNix.Signaling.Processing
{
    internal interface IPharmaReverseStrategyState
    {

        void ProcessSignals(double currentPosition, InspectionSignal[] signals);
        void Reset();
        void EnterState();
        void ExitState();
        int MachineStopped(double targetPos);
    }
}
