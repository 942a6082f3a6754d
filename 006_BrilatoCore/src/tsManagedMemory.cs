/*
 * Holds three roll defect histories of identical dimensions: the main one, a shadow and a copy.
 * All three are rebuilt whenever the repeat or zone capacity changes, while the image and lane
 * capacities stay fixed from construction.
 */
using TubeRollHistory;

namespace Brilato.Core
{
    public class tsManagedMemory
    {
        public PdfRollDefectHistory RollDefectHistory = null;
        public PdfRollDefectHistory RollDefectHistoryShadow = null;
        public PdfRollDefectHistory RollDefectHistoryCopy = null;

        private readonly int m_maxImagesPerRepeat;
        private readonly int m_maxNumberOfLanes;
        /// <summary>
        /// Starting at -1 makes the constructor's Resize call always allocate.
        /// </summary>
        private int m_maxNumberOfRepeats = -1;
        private int m_maxNumberOfZones = -1;

        public tsManagedMemory(int MaximumNumberOfRepeatsPerRoll, int nqSystemConst_MaxNumberOfImagesPerRepeat, int maxNumberOfLanes, int maxNumberOfMeasurementZonesPerRepeat)
        {
            m_maxImagesPerRepeat = nqSystemConst_MaxNumberOfImagesPerRepeat;
            m_maxNumberOfLanes = maxNumberOfLanes;
            Resize(MaximumNumberOfRepeatsPerRoll, maxNumberOfMeasurementZonesPerRepeat);
        }

        public void Resize(int maxNumberOfRepeats, int maxNumberOfZones)
        {
            // Reallocation discards all recorded data in all three histories; calling with
            // unchanged sizes keeps the existing ones.
            if (m_maxNumberOfZones != maxNumberOfZones || m_maxNumberOfRepeats != maxNumberOfRepeats)
            {
                m_maxNumberOfRepeats = maxNumberOfRepeats;
                m_maxNumberOfZones = maxNumberOfZones;
                RollDefectHistory = new PdfRollDefectHistory(maxNumberOfRepeats, m_maxImagesPerRepeat, m_maxNumberOfLanes, maxNumberOfZones);
                RollDefectHistoryShadow = new PdfRollDefectHistory(maxNumberOfRepeats, m_maxImagesPerRepeat, m_maxNumberOfLanes, maxNumberOfZones);
                RollDefectHistoryCopy = new PdfRollDefectHistory(maxNumberOfRepeats, m_maxImagesPerRepeat, m_maxNumberOfLanes, maxNumberOfZones);
            }
        }

        public void ClearReportHistory()
        {
            // The copy history is left as it is.
            RollDefectHistory.Clear();
            RollDefectHistoryShadow.Clear();
        }
    }
}
