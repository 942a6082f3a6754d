using System.Collections.Generic;

namespace TubeRollHistory
{
    /// <summary>
    /// The defect history of one roll for the roll report: which repeat, image, lane and zone had a
    /// defect. Its size is fixed when it is made; Clear forgets every entry.
    /// </summary>
    public class PdfRollDefectHistory
    {
        public PdfRollDefectHistory(int maxNumberOfRepeats, int maxNumberOfImagesPerRepeat, int maxNumberOfLanes, int maxNumberOfZones)
        {
            MaxNumberOfRepeats = maxNumberOfRepeats;
            MaxNumberOfImagesPerRepeat = maxNumberOfImagesPerRepeat;
            MaxNumberOfLanes = maxNumberOfLanes;
            MaxNumberOfZones = maxNumberOfZones;
        }

        public int MaxNumberOfRepeats { get; }
        public int MaxNumberOfImagesPerRepeat { get; }
        public int MaxNumberOfLanes { get; }
        public int MaxNumberOfZones { get; }

        /// <summary>
        /// The defects recorded so far: repeat, image, lane, zone.
        /// </summary>
        public HashSet<(int Repeat, int Image, int Lane, int Zone)> Defects { get; } = new HashSet<(int Repeat, int Image, int Lane, int Zone)>();

        public void Clear()
        {
            Defects.Clear();
        }
    }
}
