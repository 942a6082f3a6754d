namespace TubeSpeedAlgorithms
{
    /// <summary>
    /// Masks over a blob's defect flags (as the blob filter sets them: has position 0x0001, has
    /// defect pixels 0x0002, the defect type 0x0020/0x0040/0x0080) that ask what the blob is.
    /// </summary>
    public enum nqHiWords
    {
        /// <summary>The blob holds defect pixels: a defect of the inspection.</summary>
        nqISDefect = 0x0002,
    }

    /// <summary>
    /// Bits the inspection adds to a blob's defect flags, above those of the blob filter and below
    /// the pair of the upper byte (0x1000, 0x2000) the defect view enhancement chooses from.
    /// </summary>
    public enum nqBitDefinesLoWord
    {
        /// <summary>The blob lies where defects recur repeat after repeat.</summary>
        nqBDRepeat = 0x0100,
    }
}
