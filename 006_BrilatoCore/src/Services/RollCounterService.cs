using System;
using System.Collections.Generic;
using System.Linq;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.Inspection.RollCounter;

namespace Brilato.Core.Services
{
    /// <summary>
    /// Counts the repeats of the current roll: per repeat the largest defect size found, or that it
    /// was not inspected. Swap starts the next roll.
    /// </summary>
    public class RollCounterService : IRollCounterWriteService, IService
    {
        /// <summary>
        /// The repeats of the roll in order; null for a repeat that was not inspected.
        /// </summary>
        private readonly List<LaneDefectSize?> m_Repeats = new List<LaneDefectSize?>();

        private readonly object m_Lock = new object();

        public RollCounterService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.RollCounter;

        public event Action Reset = () => { };

        public event Action<int> AfterReset = (rollNumber) => { };

        public int RollNumber { get; set; }

        public int RepeatCount
        {
            get { lock (m_Lock) return m_Repeats.Count; }
        }

        /// <summary>
        /// Counts on over the rolls.
        /// </summary>
        public int RepeatIndex { get; private set; }

        public int NotInspectedRepeats
        {
            get { lock (m_Lock) return m_Repeats.Count(r => r == null); }
        }

        public int GetDefectiveRepeatCount(bool countNotInspected, LaneDefectSize size, int repeats)
        {
            lock (m_Lock)
            {
                return m_Repeats.Skip(Math.Max(0, m_Repeats.Count - repeats))
                    .Count(r => r == null ? countNotInspected : r.Value != LaneDefectSize.None && r.Value >= size);
            }
        }

        public void AddNotInspectedRepeat(ILane[] lanes)
        {
            lock (m_Lock)
            {
                m_Repeats.Add(null);
                RepeatIndex++;
            }
        }

        public void Swap()
        {
            lock (m_Lock)
            {
                m_Repeats.Clear();
            }
            Reset();
            AfterReset(RollNumber);
        }
    }
}
