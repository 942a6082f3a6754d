/*
 * Exposes the strategy context's queue through ISignalQueueInternal by forwarding each call to
 * m_context.Queue, so code holding only the queue interface works on the context's own queue.
 * Consumer bookkeeping is not forwarded. The consumer count and registration both report the
 * context's ConsumerID, and unregistering does nothing.
 */
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Queue;
using JalbeNix.Signaling.Signals;
using TubeContracts.Enums;

namespace JalbeNix.Signaling.Processing.PharmaReverse.Auxiliary
{
    internal class ContextSignalQueueAdapter : ISignalQueueInternal
    {
        private PharmaReverseStrategy m_context;

        public ContextSignalQueueAdapter(PharmaReverseStrategy context)
        {
            m_context = context;
        }
        public int Count
        {
            get
            {
                return m_context.Queue.Count;
            }
        }

        public uint RegisteredConsumers
        {
            get
            {
                return m_context.ConsumerID;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return m_context.Queue.IsEmpty;
            }
        }

        public void Add(ISignal signal)
        {
            m_context.Queue.Add(signal);
        }

        public ISignal CreateSignal(int repeat, int image, SignalTypes types)
        {
            return m_context.Queue.CreateSignal(repeat, image, types);
        }

        public ISignal CreateImmediateSignal(SignalTypes types)
        {
            return m_context.Queue.CreateImmediateSignal(types);
        }

        public ISignal[] GetSignals(int repeat, int count = 1)
        {
            // Goes through the ISignalQueue interface rather than the queue's own type, as
            // Remove(SignalTypes) below also does.
            return ((ISignalQueue)m_context.Queue).GetSignals(repeat, count);
        }

        public void Remove(SignalTypes types)
        {

            ((ISignalQueue)m_context.Queue).Remove(types);
        }

        public void RemoveAll()
        {
            m_context.Queue.RemoveAll();
        }

        public void Remove(double to)
        {
            m_context.Queue.Remove(to);
        }

        public InspectionSignal[] RemoveConsumed()
        {
            return m_context.Queue.RemoveConsumed();
        }

        public InspectionSignal[] GetSignals(double to, uint consumer, out InspectionSignal next)
        {

            return m_context.Queue.GetSignals(to, consumer, out next);
        }

        public InspectionSignal[] GetStartedSignals(uint consumer)
        {
            return m_context.Queue.GetStartedSignals(consumer);
        }

        /// <summary>
        /// Nothing is allocated here. Every caller receives the context's single ConsumerID, so
        /// consumed marks set through this adapter match the ones the strategy itself sets and
        /// checks.
        /// </summary>
        public uint RegisterConsumer()
        {
            return m_context.ConsumerID;
        }

        /// <summary>
        /// Left empty because RegisterConsumer hands out no new ID, and the context's ID must stay
        /// in use.
        /// </summary>
        public void UnregisterConsumer(uint flag)
        {
        }
    }
}
