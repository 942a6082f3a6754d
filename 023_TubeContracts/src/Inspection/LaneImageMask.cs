namespace TubeContracts.Inspection
{
    using System;
    using System.Collections.Generic;

    /// <summary>Where on the web something lies: one bit a lane and one bit an image (row block) of the repeat.</summary>
    public struct LaneImageMask
    {
        public LaneImageMask(uint laneMask, byte imageMask)
        {
            LaneMask = laneMask;
            ImageMask = imageMask;
        }

        public uint LaneMask { get; set; }

        public byte ImageMask { get; set; }
    }

    /// <summary>Per failure flag, the lanes and images where it occurred.</summary>
    public class FlagedMasks<T> where T : Enum
    {
        private readonly Dictionary<T, LaneImageMask> m_masks = new Dictionary<T, LaneImageMask>();

        public static FlagedMasks<T> Empty => new FlagedMasks<T>();

        public IReadOnlyDictionary<T, LaneImageMask> Masks => m_masks;

        /// <summary>Adds the lanes and images of <paramref name="mask"/> to those of <paramref name="flag"/>.</summary>
        public void Or(T flag, LaneImageMask mask)
        {
            m_masks.TryGetValue(flag, out LaneImageMask current);
            m_masks[flag] = new LaneImageMask(current.LaneMask | mask.LaneMask, (byte)(current.ImageMask | mask.ImageMask));
        }
    }
}
