namespace TubeContracts.Inspection
{
    /// <summary>
    /// The defective lanes of each image of a repeat: one lane mask (bit i = lane i) per image. As
    /// in the byte image mask of <see cref="LaneImageMask"/>, a repeat has at most 8 images.
    /// </summary>
    public unsafe struct DefectMask
    {
        public const int MaxImages = 8;

        private fixed uint m_LaneMasks[MaxImages];

        public uint this[int img]
        {
            get => m_LaneMasks[img];
            set => m_LaneMasks[img] = value;
        }

        /// <summary>True when the lane is defective in any image.</summary>
        public bool IsSetLane(int lane)
        {
            uint bit = 1u << lane;
            for (int img = 0; img < MaxImages; img++)
            {
                if ((m_LaneMasks[img] & bit) != 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
