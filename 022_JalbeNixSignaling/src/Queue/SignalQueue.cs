/*
 * Holds pending signals in a list sorted by stop position and shared by all output strategies,
 * with every access under one lock. Each strategy holds one bit of a 32-bit consumer mask. Signals
 * record which bits have consumed them, GetSignals filters by consumer, and RemoveConsumed drops
 * the signals every registered bit has consumed. Unregistering a consumer clears its bit from the
 * mask and from the queued signals.
 */
using System.Collections.Generic;
using System.Linq;
using JalbeNix.ServiceRegistry;
using JalbeNix.Signaling.Interface;
using JalbeNix.Signaling.Signals;
using NLog;
using TubeContracts.Enums;

namespace JalbeNix.Signaling.Queue
{
    /// <summary>
    /// The signal queue service: signals ordered by stop position, shared by the output strategies.
    /// </summary>
    public class SignalQueue : ISignalQueueInternal, IService
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly List<InspectionSignal> m_Signals = new List<InspectionSignal>();
        private readonly object m_Lock = new object();
        private uint m_Consumers;

        public SignalQueue()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.SignalQueue;

        public int Count
        {
            get { lock (m_Lock) return m_Signals.Count; }
        }

        public bool IsEmpty => Count == 0;

        public uint RegisteredConsumers => m_Consumers;

        /// <summary>Inserts behind the signals that stop at the same position or before.</summary>
        public void Add(ISignal signal)
        {
            var s = (InspectionSignal)signal;
            lock (m_Lock)
            {
                int i = m_Signals.Count;
                // Scans back from the end, so equal stop positions keep arrival order. For
                // example, adding a signal that stops at 5 to stops 3, 5, 7 halts at index 2 and
                // gives 3, 5, new 5, 7.
                while (i > 0 && m_Signals[i - 1].StopPosition > s.StopPosition)
                {
                    i--;
                }
                m_Signals.Insert(i, s);
            }
            log.Trace("Queued {0}", s);
        }

        public ISignal CreateSignal(int repeat, int image, SignalTypes types) => SignalFactory.CreateSignal(repeat, image, types);

        public ISignal CreateImmediateSignal(SignalTypes types) => SignalFactory.CreateImmediateSignal(types);

        public ISignal[] GetSignals(int repeat, int count = 1)
        {
            lock (m_Lock)
            {
                // Selects by repeat number, not by position: repeat 4 with count 2 returns the
                // signals of repeats 4 and 5.
                return m_Signals.Where(s => s.Repeat >= repeat && s.Repeat < repeat + count).ToArray<ISignal>();
            }
        }

        public void Remove(SignalTypes types)
        {
            lock (m_Lock)
            {
                m_Signals.RemoveAll(s => (s.Types & types) != 0);
            }
        }

        public void Remove(double to)
        {
            lock (m_Lock)
            {
                // Drops everything up to the position whatever its consumed bits are.
                m_Signals.RemoveAll(s => s.StopPosition <= to);
            }
        }

        public void RemoveAll()
        {
            lock (m_Lock)
            {
                m_Signals.Clear();
            }
        }

        public InspectionSignal[] RemoveConsumed()
        {
            lock (m_Lock)
            {
                // With no consumers registered nothing is removed, so signals queued before any
                // strategy registers stay in the queue.
                if (m_Consumers == 0)
                {
                    return new InspectionSignal[0];
                }
                // The whole mask is passed, so the test covers every registered consumer at once.
                var consumed = m_Signals.Where(s => s.WasConsumed(m_Consumers)).ToArray();
                m_Signals.RemoveAll(s => s.WasConsumed(m_Consumers));
                return consumed;
            }
        }

        public InspectionSignal[] GetSignals(double to, uint consumer, out InspectionSignal next)
        {
            lock (m_Lock)
            {
                // Disabled and skipped signals are hidden from every consumer but stay queued.
                var open = m_Signals.Where(s => !s.WasConsumed(consumer) && !s.Disabled && !s.Skipped);
                // Because the list is sorted, next is the earliest open signal past the position.
                // With open stops 2, 4, 6 and to = 4, the result is 2 and 4, and next is 6.
                next = open.FirstOrDefault(s => s.StopPosition > to);
                return open.Where(s => s.StopPosition <= to).ToArray();
            }
        }

        public InspectionSignal[] GetStartedSignals(uint consumer)
        {
            lock (m_Lock)
            {
                return m_Signals.Where(s => s.HasStarted(consumer) && !s.WasConsumed(consumer)).ToArray();
            }
        }

        /// <summary>Hands out the lowest free consumer bit, or 0 when all 32 are taken.</summary>
        public uint RegisterConsumer()
        {
            lock (m_Lock)
            {
                // With bits 0 and 2 taken (mask 5), this returns bit 1 (value 2) and the mask
                // becomes 7.
                for (int i = 0; i < 32; i++)
                {
                    uint bit = 1u << i;
                    if ((m_Consumers & bit) == 0)
                    {
                        m_Consumers |= bit;
                        return bit;
                    }
                }
                return 0;
            }
        }

        public void UnregisterConsumer(uint flag)
        {
            lock (m_Lock)
            {
                // Each queued signal is reset for the freed bit, so a consumer later given the
                // same bit starts afresh.
                m_Consumers &= ~flag;
                foreach (var s in m_Signals)
                {
                    s.ResetConsumed(flag);
                }
            }
        }
    }
}
