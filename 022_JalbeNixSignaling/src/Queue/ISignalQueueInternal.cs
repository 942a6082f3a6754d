using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Signals;

namespace JalbeNix.Signaling.Queue
{
    /// <summary>
    /// The queue as the output strategies use it. Each strategy holds one consumer bit; a signal
    /// leaves the queue once every registered consumer has consumed it.
    /// </summary>
    internal interface ISignalQueueInternal : ISignalQueue
    {
        uint RegisteredConsumers { get; }
        uint RegisterConsumer();
        void UnregisterConsumer(uint flag);

        /// <summary>Removes the signals that stop at or before the position.</summary>
        void Remove(double to);

        /// <summary>Removes and returns the signals every registered consumer has consumed.</summary>
        InspectionSignal[] RemoveConsumed();

        /// <summary>
        /// The live signals the consumer has not consumed that stop at or before the position;
        /// next is the first one after it.
        /// </summary>
        InspectionSignal[] GetSignals(double to, uint consumer, out InspectionSignal next);

        InspectionSignal[] GetStartedSignals(uint consumer);
    }
}
