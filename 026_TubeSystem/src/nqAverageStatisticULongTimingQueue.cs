using System.Collections.Generic;

namespace TubeSystem
{
    /// <summary>
    /// Keeps the last timestamps (hardware ticks) of an event and gives its average rate over them.
    /// </summary>
    public class nqAverageStatisticULongTimingQueue
    {
        private readonly Queue<ulong> m_Timestamps;
        private readonly int m_Size;

        public nqAverageStatisticULongTimingQueue(int size)
        {
            m_Size = size;
            m_Timestamps = new Queue<ulong>(size);
        }

        public void NewValue(ulong timestamp)
        {
            lock (m_Timestamps)
            {
                m_Timestamps.Enqueue(timestamp);
                while (m_Timestamps.Count > m_Size)
                    m_Timestamps.Dequeue();
            }
        }

        /// <summary>
        /// Events per tick between the oldest and the newest timestamp kept; 0 with fewer than two
        /// timestamps or none elapsed between them.
        /// </summary>
        public double EntriesPerTick
        {
            get
            {
                lock (m_Timestamps)
                {
                    if (m_Timestamps.Count < 2)
                        return 0;
                    ulong first = m_Timestamps.Peek();
                    ulong last = 0;
                    foreach (var timestamp in m_Timestamps)
                        last = timestamp;
                    return last > first ? (m_Timestamps.Count - 1) / (double)(last - first) : 0;
                }
            }
        }

        public void Reset()
        {
            lock (m_Timestamps)
            {
                m_Timestamps.Clear();
            }
        }
    }
}
