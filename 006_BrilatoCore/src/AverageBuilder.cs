using System.Collections.Generic;
using System.Linq;

namespace Brilato.Core
{
    /// <summary>
    /// Moving average over the last MaxCount values (e.g. the measured repeat length over 5
    /// repeats). Setting Current restarts the average at that value.
    /// </summary>
    public class AverageBuilder
    {
        private readonly Queue<double> m_Values = new Queue<double>();
        private int m_MaxCount;

        public AverageBuilder(int maxCount)
        {
            MaxCount = maxCount;
        }

        /// <summary>
        /// A smaller window drops the oldest values at once.
        /// </summary>
        public int MaxCount
        {
            get => m_MaxCount;
            set
            {
                m_MaxCount = value < 1 ? 1 : value;
                Trim();
            }
        }

        /// <summary>
        /// The mean of the values held; 0 before the first.
        /// </summary>
        public double Current
        {
            get => m_Values.Count == 0 ? 0 : m_Values.Average();
            set
            {
                m_Values.Clear();
                m_Values.Enqueue(value);
            }
        }

        public void Add(double value)
        {
            m_Values.Enqueue(value);
            Trim();
        }

        private void Trim()
        {
            while (m_Values.Count > m_MaxCount)
            {
                m_Values.Dequeue();
            }
        }
    }
}
