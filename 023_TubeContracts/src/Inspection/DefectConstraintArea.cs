/*
 * Declares two packed defect header structs, both marked Obsolete, and DefectArea, which holds a
 * DefectHeaderV3 together with its enhanced rectangle, a blob header offset, a HasData flag and a
 * count.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using TubeContracts.Inspection.Buffers;

namespace TubeContracts.Inspection;

/// <summary>
/// Sequential layout with Pack = 1 keeps fields in declared order with no padding, so the struct
/// maps byte for byte onto a stored header; reordering or retyping a field changes that layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
[Obsolete]
internal struct DefectHeaderV1
{
    public nqDefectBlobFlags DefectFlags;
    public int NumberOfDefectPixels;
    public int NumberOfRLEBlocks; // count of RLE defects in nIncBuff[]
    public int NumberOfWrittenPixels;
    public ushort x1, y1, x2, y2;
}
  
[StructLayout(LayoutKind.Sequential, Pack = 1)]
[Obsolete]
public struct DefectHeaderV2
{
    public nqDefectBlobFlags m_DefectFlags;
    public int NumberOfDefectPixels;
    public int NumberOfRLEBlocks;
    public int SizeOfRLEBlocks;
    public ushort x1, y1, x2, y2;
    public byte  m_Version;
    public byte  m_HeaderSize;
    public int NumberOfDefectPixelsStructured;
    public uint  LaneMask;
    public byte  ImageMask;

    /// <summary>
    /// These read-only properties expose the m_ fields, which are themselves public as well.
    /// </summary>
    public nqDefectBlobFlags DefectFlags => m_DefectFlags;
    public byte Version => m_Version;
    public byte HeaderSize => m_HeaderSize;
}

public struct DefectArea
{
    public Rectangle EnhancedRect;
    public long BlobHeaderOffset;
    public DefectHeaderV3 Header;
    public bool HasData;
    public int Count;
}
