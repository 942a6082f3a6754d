using System;

namespace TubeRecorder.DefectFile
{
    /// <summary>
    /// Defect blob additional flags
    /// </summary>
    [Flags]
    public enum nqDefectBlobFlags : ushort
    {
        /// <summary>
        /// Indicates the blob contains that blob position data
        /// </summary>
        dbfHasPosition = 0x0001,
        /// <summary>
        /// Indicates the combined defect blob mask is greater than the
        /// raw defect blob origin
        /// </summary>
        dbfHasDefectPixels = 0x0002,
        /// <summary>
        /// Indicates the combined live pixel blob mask is greater than
        /// the raw defect blob origin
        /// </summary>
        dbfHasLivePixels = 0x0004,
        /// <summary>
        /// Indicates the defect blob list contains this blob as background
        /// (from the far blob list) 
        /// </summary>
        dbfInBackground = 0x0008,
        /// <summary>
        /// Indicates the defect blob list contains this blob as foreground
        /// (from the near blob list) 
        /// </summary>
        dbfInForeground = 0x0010,

        dbfBlobDefectTypePrimary = 0x0020,
        dbfBlobDefectTypeSecondary = 0x0040,
        /// <summary>
        /// Type bits take the next free powers of two after the list-membership flags, so all flags
        /// combine in one ushort.
        /// </summary>
        dbfBlobDefectTypeMatrix = 0x080,

        // The flags by bit number (bit 0 = 0x0001), as the defect view enhancement settings
        // choose them: bits 3 and 4 are the background and foreground lists above, bits 12 and 13
        // the pair of the upper byte.
        Bit03 = dbfInBackground,
        Bit04 = dbfInForeground,
        Bit12 = 0x1000,
        Bit13 = 0x2000,

        // The zone colours of the selected roll-map defect name the lists by sphere: the far
        // (background) list is the outer sphere, the near (foreground) list the inner one.
        OUTER_SPHERE = dbfInBackground,
        INNER_SPHERE = dbfInForeground,
    }
}
