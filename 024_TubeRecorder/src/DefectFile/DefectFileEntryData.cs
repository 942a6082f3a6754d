using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using TubeContracts.Inspection;

namespace TubeRecorder.DefectFile
{
    /// <summary>
    /// One entry of the defect file: a reference image, or the defects of a repeat with their
    /// areas and blob records (DefectHeaderV3 records, see DefectFileEntryBlob).
    /// </summary>
    public class DefectFileEntryData
    {
        /// <summary>The fixed part of an entry in the file, in bytes (see Write).</summary>
        public const int InfoSize = 2 + 8 + 8 + 4 + 4 + 4 + 8 + 2 + 4 + 4 + 4 + 4 + 4 + 4;

        public nqDefectFileEntryType EntryType { get; set; }

        public bool IsReference => EntryType == nqDefectFileEntryType.dfeReference;

        /// <summary>The camera line the entry was taken at.</summary>
        public ulong CurrentEntryNumber { get; set; }

        public ulong CurrentRepeatNumber { get; set; }

        public int NotInspectedRepeats { get; set; }

        public int RegX { get; set; }

        public int RegY { get; set; }

        /// <summary>The registration quality of the repeat (its precision, +2 if X, +4 if Y was not registered).</summary>
        public double RegQuality { get; set; }

        public InspectionDefectType InspectionDefectType { get; set; }

        public uint AssociatedReferenceColumnsInUse { get; set; }

        public uint AssociatedReferenceRowsInUse { get; set; }

        public int NumberOfStoredBlobs { get; set; }

        public DefectAreaHeader[] DefectAreas { get; set; } = Array.Empty<DefectAreaHeader>();

        /// <summary>The blob records, one after the other.</summary>
        public byte[] BlobsData { get; set; } = Array.Empty<byte>();

        /// <summary>The image of the entry (the reference image of a reference entry).</summary>
        public byte[] ImageData { get; set; } = Array.Empty<byte>();

        public int Version => 1;

        /// <summary>The reader of the blob records of this entry (SeekAndParseHeader picks one).</summary>
        public DefectFileEntryBlob CurrentBlob => m_CurrentBlob ??= new DefectFileEntryBlob(this);

        private DefectFileEntryBlob m_CurrentBlob;

        /// <summary>The bounds of all blob records of the entry; null if it has none.</summary>
        public Rectangle? AllBlobsBounds
        {
            get
            {
                Rectangle? bounds = null;
                var blob = new DefectFileEntryBlob(this);
                for (uint i = 0; i < NumberOfStoredBlobs; i++)
                {
                    blob.SeekAndParseHeader(i);
                    bounds = bounds.HasValue ? Rectangle.Union(bounds.Value, blob.Rect) : blob.Rect;
                }
                return bounds;
            }
        }

        internal void Write(BinaryWriter writer)
        {
            writer.Write((ushort)EntryType);
            writer.Write(CurrentEntryNumber);
            writer.Write(CurrentRepeatNumber);
            writer.Write(NotInspectedRepeats);
            writer.Write(RegX);
            writer.Write(RegY);
            writer.Write(RegQuality);
            writer.Write((short)InspectionDefectType);
            writer.Write(AssociatedReferenceColumnsInUse);
            writer.Write(AssociatedReferenceRowsInUse);
            writer.Write(NumberOfStoredBlobs);
            writer.Write(DefectAreas.Length);
            writer.Write(BlobsData.Length);
            writer.Write(ImageData.Length);
            foreach (var area in DefectAreas)
                writer.Write(ToBytes(area));
            writer.Write(BlobsData);
            writer.Write(ImageData);
        }

        internal static DefectFileEntryData Read(BinaryReader reader)
        {
            var entry = new DefectFileEntryData
            {
                EntryType = (nqDefectFileEntryType)reader.ReadUInt16(),
                CurrentEntryNumber = reader.ReadUInt64(),
                CurrentRepeatNumber = reader.ReadUInt64(),
                NotInspectedRepeats = reader.ReadInt32(),
                RegX = reader.ReadInt32(),
                RegY = reader.ReadInt32(),
                RegQuality = reader.ReadDouble(),
                InspectionDefectType = (InspectionDefectType)reader.ReadInt16(),
                AssociatedReferenceColumnsInUse = reader.ReadUInt32(),
                AssociatedReferenceRowsInUse = reader.ReadUInt32(),
                NumberOfStoredBlobs = reader.ReadInt32(),
            };
            var areas = reader.ReadInt32();
            var blobsSize = reader.ReadInt32();
            var imageSize = reader.ReadInt32();
            var areaSize = Marshal.SizeOf<DefectAreaHeader>();
            entry.DefectAreas = new DefectAreaHeader[areas];
            for (int i = 0; i < areas; i++)
                entry.DefectAreas[i] = FromBytes(ReadExactly(reader, areaSize));
            entry.BlobsData = ReadExactly(reader, blobsSize);
            entry.ImageData = ReadExactly(reader, imageSize);
            return entry;
        }

        /// <summary>The size of the entry in the file.</summary>
        internal long Size => InfoSize + DefectAreas.Length * Marshal.SizeOf<DefectAreaHeader>() + BlobsData.Length + ImageData.Length;

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
                throw new EndOfStreamException("Defect file entry is cut off.");
            return bytes;
        }

        internal static byte[] ToBytes<T>(T value) where T : struct
        {
            var bytes = new byte[Marshal.SizeOf<T>()];
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }

        internal static DefectAreaHeader FromBytes(byte[] bytes) => FromBytes<DefectAreaHeader>(bytes);

        internal static T FromBytes<T>(byte[] bytes) where T : struct
        {
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
