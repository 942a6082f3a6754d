/*
 * Holds defective-pixel counts per (image, lane) pair. They live in a dictionary that is created
 * on the first write and keyed by packing the lane above the low eight bits of the image index.
 * Pairs that were never stored read as zero.
 */
using System.Collections.Generic;

namespace JalbeNix.Lanes
{
    public class DefectPixelCounts
    {
        public int LaneCount { get; }
        public int ImageCount { get; }

        private Dictionary<int, int> m_Defects = null;

        internal DefectPixelCounts(int laneCount, int imageCount)
        {
            LaneCount = laneCount;
            ImageCount = imageCount;
        }

        public int this[int img, int lane]
        {
            get => m_Defects != null && m_Defects.TryGetValue(CalcKey(lane, img), out int defective) 
                ? defective 
                : 0;

            internal set
            {
                if (m_Defects == null)
                {
                    m_Defects = new Dictionary<int, int>();
                }
                // Dictionary.Add throws if the same image and lane pair is set twice.
                m_Defects.Add(CalcKey(lane, img), value);
            }
        }

        public static readonly DefectPixelCounts Empty = new DefectPixelCounts(0, 0);

        public IEnumerable<(int img, int lane, int defects)> DefectivePixelCounts
        {
            get
            {
                if (m_Defects != null)
                {
                    foreach (var kvp in m_Defects)
                    {
                        int key = kvp.Key;
                        // Reverses CalcKey: the high part is the lane and the low 8 bits the
                        // image.
                        yield return (key & 255, key >> 8, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Counts stored (image, lane) pairs, not distinct images.
        /// </summary>
        public int DefectiveImageCount => m_Defects != null ? m_Defects.Count : 0;

        /// <summary>
        /// Shift binds tighter than |, so lane 3 and image 2 give 2 | 768 = 770; image indexes must
        /// stay below 256 to unpack correctly.
        /// </summary>
        private static int CalcKey(int lane, int img) => img | lane << 8;
    }
}
