/*
 * Extends the backwards final stop so that signals it has consumed also count as consumed for the
 * linked slow-down strategy. SlowDownStrategy is set after construction; while it is null, the
 * class acts like its base.
 */
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Processing.Auxiliary;
using JalbeNix.Signaling.Signals;
using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing
{
    /// <summary>
    /// Final stop that ends the slow-down of the signals it has handled.
    /// </summary>
    class FinalStopSignalStrategy : FinalStopBackwardsSignalStrategy
    {
        public FinalStopSignalStrategy(SignalTypes types, ISignalQueue queue, IIOStrategy pin)
            : base(types, queue, pin) { }

        public ISignalStrategy SlowDownStrategy { get; set; }

        public override void ProcessSignals(double currentPosition, InspectionSignal[] signals)
        {
            base.ProcessSignals(currentPosition, signals);
            if (SlowDownStrategy == null)
            {
                return;
            }
            foreach (InspectionSignal signal in signals)
            {
                // Only signals the base call consumed are passed on; WasConsumed checks this
                // strategy's own bit.
                if (WasConsumed(signal))
                {
                    signal.SetConsumed(SlowDownStrategy.ConsumerID);
                }
            }
        }
    }
}
