using System.Drawing;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// One defect blob of an inspection result: its number, bounding box, pixel count, flags and
    /// the lanes it touches.
    /// </summary>
    public class BlobInfo
    {
        public int BlobNumber;
        public bool Valid;
        public Rectangle Rect;
        public int DefectPixels;
        public uint DefectFlags;
        public uint LaneMask;
    }
}
