/*
 * Declares value types whose field order and packing fix their marshalled byte layout: two defect
 * area header layouts, both marked obsolete, a file header of sizes, counts and lane settings, a
 * two-valued entry type enum and one error code.
 */
namespace TubeRecorder.DefectFile
{
  using System;
  using System.Runtime.InteropServices;
  using TubeContracts.Enums;
  using TubeContracts.Inspection;

  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  [Obsolete]
  internal struct DefectAreaHeaderV1
  {
    public int X;
    public int Y;
    public int Width;
    public int Height;
  }

  /// <summary>
  /// Pack = 1 removes all padding, so each field follows the previous one directly and the trailing
  /// Byte adds exactly one byte; reordering or retyping any field shifts every later offset.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  [Obsolete]
  public struct DefectAreaHeaderV2
  {
    public InspectionDefectType DefectType;
    public UInt16 X;
    public UInt16 Y;
    public UInt16 Width;
    public UInt16 Height;
    public UInt32 LaneMask;
    public UInt32 SubDefectType;
    public VDPAddResult ValidationDefectType;
    public Int32 ID;
    public Double MeasurementDifferenceMM;
    public Byte ImageMask;
  }

  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  public struct DefectFileHeaderStruct
  {

    public Int32 FileHeaderSize;
    public UInt32 FileVersion;
    public Int32 EntryInfoSize;
    public Int32 LaneInfoSize;
    public UInt32 ActiveLanes;
    public UInt32 ReferenceEntryWidth;
    public UInt32 ReferenceEntryHeight;
    public UInt32 ReferenceEntryMaxColumns;
    public UInt32 ReferenceEntryMaxRows;
    public Int32 ReferenceInfoSize;
    public UInt32 MaxBlobSize;
    public UInt32 MaxReferenceSize;
    public Int64 UtcTicks;
    public Int64 FileSize;
    public UInt64 TotalEntries;
    public UInt64 ReferenceEntries;
    public UInt64 DefectEntries;
    public UInt32 MaxDefectAreaSize;
    public Int32 NotInspectedCount;
    public Int32 RepeatCount;
    public Int32 Reserved0;
  };

  /// <summary>
  /// Backed by ushort, so a value of this enum marshals as two bytes.
  /// </summary>
  public enum nqDefectFileEntryType : ushort
  {
    dfeReference = 1,
    dfeDefect = 2,
  };

  internal enum FileErrors
  {
    ERROR_UNEXP_NET_ERR = 59,
  };
}
