using System.Runtime.InteropServices;

namespace TubeContracts.Inspection;

/// <summary>
/// The header in front of each defect blob record: the V2 fields at the same offsets (so Version
/// tells the layouts apart), then the size of the whole record, which leads to the next one.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct DefectHeaderV3
{
    public const byte CurrentVersion = 3;

    public nqDefectBlobFlags DefectFlags;
    public int NumberOfDefectPixels;
    public int NumberOfRLEBlocks;
    public int RLESize;
    public ushort x1, y1, x2, y2;
    public byte Version;
    public byte HeaderSize;
    public int NumberOfDefectPixelsStructured;
    public uint LaneMask;
    public byte ImageMask;
    public int RecordSize;

#pragma warning disable CS0612 // V2 is obsolete: it is read only to convert it
    public DefectHeaderV3(DefectHeaderV2 v2)
    {
        DefectFlags = v2.DefectFlags;
        NumberOfDefectPixels = v2.NumberOfDefectPixels;
        NumberOfRLEBlocks = v2.NumberOfRLEBlocks;
        RLESize = v2.SizeOfRLEBlocks;
        x1 = v2.x1;
        y1 = v2.y1;
        x2 = v2.x2;
        y2 = v2.y2;
        Version = v2.Version;
        HeaderSize = v2.HeaderSize;
        NumberOfDefectPixelsStructured = v2.NumberOfDefectPixelsStructured;
        LaneMask = v2.LaneMask;
        ImageMask = v2.ImageMask;
        RecordSize = v2.HeaderSize + v2.SizeOfRLEBlocks;
    }
#pragma warning restore CS0612

    public LaneImageMask LaneImageMask => new LaneImageMask(LaneMask, ImageMask);
}
