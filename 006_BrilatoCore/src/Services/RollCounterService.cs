using System;
using System.Collections.Generic;
using System.Linq;
using JalbeNix.ServiceRegistry;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.RollCounter;

namespace Brilato.Core.Services
{
    /// <summary>
    /// Counts the repeats of the current roll: per repeat the largest defect size of its lanes, or
    /// that it was not inspected; and the failed measurements. Swap starts the next roll.
    /// </summary>
    public class RollCounterService : IRollCounterWriteService, IService
    {
        /// <summary>
        /// The repeats of the roll in order; null for a repeat that was not inspected.
        /// </summary>
        private readonly List<LaneDefectSize?> m_Repeats = new List<LaneDefectSize?>();

        private readonly object m_Lock = new object();

        /// <summary>
        /// What the last inspected repeat gave, for DuplicateLastRepeat.
        /// </summary>
        private LaneDefectSize[] m_LastLaneSizes = new LaneDefectSize[0];
        private LaneType m_LastDefectiveLanes;
        private bool[] m_LastImageLineDefectDetected = new bool[0];

        private int m_MeasurementDefectCount;

        public RollCounterService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.RollCounter;

        public event Action BeforeReset = () => { };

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

        public int MeasurementDefectCount
        {
            get { lock (m_Lock) return m_MeasurementDefectCount; }
        }

        public bool AddInspectedRepeat(int[,] inspectionResults, ILane[] lanes, ref LaneType defectiveLanes, bool[] imageLineDefectDetected, LaneDefectSize[] laneSizes)
        {
            LaneType defective = LaneType.None;
            LaneDefectSize largest = LaneDefectSize.None;
            var images = new bool[imageLineDefectDetected.Length];
            foreach (var lane in lanes)
            {
                var size = laneSizes[lane.Index];
                if (size == LaneDefectSize.None)
                    continue;
                defective |= LaneType.Get(lane.Index);
                if (size > largest)
                    largest = size;
                for (int image = 0; image < images.Length && image < inspectionResults.GetLength(0); image++)
                {
                    if (inspectionResults[image, lane.Index] != 0)
                        images[image] = true;
                }
            }
            lock (m_Lock)
            {
                m_Repeats.Add(largest);
                RepeatIndex++;
                m_LastLaneSizes = (LaneDefectSize[])laneSizes.Clone();
                m_LastDefectiveLanes = defective;
                m_LastImageLineDefectDetected = images;
            }
            defectiveLanes = defective;
            Array.Copy(images, imageLineDefectDetected, images.Length);
            return defective != LaneType.None;
        }

        public bool DuplicateLastRepeat(ref LaneType defectiveLanes, bool[] imageLineDefectDetected, LaneDefectSizeClassification laneSizes)
        {
            lock (m_Lock)
            {
                m_Repeats.Add(m_LastLaneSizes.Length == 0 ? LaneDefectSize.None : m_LastLaneSizes.Max());
                RepeatIndex++;
                defectiveLanes = m_LastDefectiveLanes;
                Array.Clear(imageLineDefectDetected, 0, imageLineDefectDetected.Length);
                Array.Copy(m_LastImageLineDefectDetected, imageLineDefectDetected, Math.Min(m_LastImageLineDefectDetected.Length, imageLineDefectDetected.Length));
                Array.Copy(m_LastLaneSizes, laneSizes.Lanes, Math.Min(m_LastLaneSizes.Length, laneSizes.Lanes.Length));
                return m_LastDefectiveLanes != LaneType.None;
            }
        }

        /// <summary>
        /// Counts the measurement results that failed.
        /// </summary>
        public void AddMeasurementResults(IMeasurementResult[] results, int repeatIndex)
        {
            lock (m_Lock)
            {
                m_MeasurementDefectCount += results.Count(r => r.Failed);
            }
        }

        public void Swap()
        {
            BeforeReset();
            lock (m_Lock)
            {
                m_Repeats.Clear();
                m_LastLaneSizes = new LaneDefectSize[0];
                m_LastDefectiveLanes = LaneType.None;
                m_LastImageLineDefectDetected = new bool[0];
                m_MeasurementDefectCount = 0;
            }
            Reset();
            AfterReset(RollNumber);
        }
    }
}
