/*
 * Reads one defect record header from the byte blob of a DefectFileEntryData and exposes its
 * bounding box, counts, sizes and where the data after the header starts. Records sit back to
 * back, so SeekAndParseHeader walks from the first record by each header's RecordSize to reach the
 * requested index. A header whose Version is not 3 is re-read in the V2 layout and converted. Call
 * SeekAndParseHeader before reading the header-backed properties.
 */
using System;
using TubeContracts.Inspection;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;

namespace TubeRecorder.DefectFile
{
    public class DefectFileEntryBlob
    {
        private DefectFileEntryData entryData;
        private DefectHeaderV3 m_Header;

        public nqDefectBlobFlags DefectFlags { get { return m_Header.DefectFlags; } }
        public ushort Left { get { return m_Header.x1; } }
        public ushort Top { get { return m_Header.y1; } }
        /// <summary>
        /// Bounds are inclusive, so x1 = 10 and x2 = 19 give a width of 10.
        /// </summary>
        public Int32 Width { get { return m_Header.x2 - m_Header.x1 + 1; } }
        public Int32 Height { get { return m_Header.y2 - m_Header.y1 + 1; } }
        public Rectangle Rect
        {
            get { return new Rectangle((int)Left, (int)Top, Width, Height); }
        }
        public int NumberOfDefectPixels { get { return m_Header.NumberOfDefectPixels; } }
        public int NumberOfRleBlocks { get { return m_Header.NumberOfRLEBlocks; } }
        public int HeaderSize { get { return m_Header.HeaderSize; } }
        public int RLESize { get { return m_Header.RLESize; } }
        public int Version { get { return m_Header.Version; } }

        public Int32 VisualDataOffset { get; private set; }

        public DefectFileEntryBlob(DefectFileEntryData aDefectFileEntryData)
        {
            entryData = aDefectFileEntryData;
        }

        public unsafe void SeekAndParseHeader(uint aIndex)
        {
            byte[] iData = entryData.BlobsData;
            // A null blob counts as length 0, so the first bounds check throws.
            int iDataLength = iData == null ? 0 : iData.Length;
            // Each record is first read in the V3 layout to get its RecordSize, so the V3 size
            // bounds every step of the walk.
            int iHeaderV3Size = Marshal.SizeOf<DefectHeaderV3>();
            fixed (byte* iDataPtr = iData)
            {
                long curOffset = 0;
                EnsureInBuffer(iDataLength, curOffset, iHeaderV3Size);
                byte* curHeaderOffset = iDataPtr;
                DefectHeaderV3 iHeader = Marshal.PtrToStructure<DefectHeaderV3>((IntPtr)curHeaderOffset);
                // Index 0 stays on the first record; index 2 adds the RecordSize of records 0 and
                // 1.
                for (uint i = 0; i < aIndex; i++)
                {
                    curOffset += (long)iHeader.RecordSize;
                    EnsureInBuffer(iDataLength, curOffset, iHeaderV3Size);
                    curHeaderOffset = iDataPtr + curOffset;
                    iHeader = Marshal.PtrToStructure<DefectHeaderV3>((IntPtr)curHeaderOffset);
                }

                if (iHeader.Version != 3)
                {
                    // The V2 layout is checked separately at the same offset before it is read.
                    EnsureInBuffer(iDataLength, curOffset, Marshal.SizeOf<DefectHeaderV2>());
                    iHeader = new DefectHeaderV3(Marshal.PtrToStructure<DefectHeaderV2>((IntPtr)curHeaderOffset));
                }

                m_Header = iHeader;
                // For example, a record at byte 120 with HeaderSize 64 gives an offset of 184 from
                // the blob start.
                VisualDataOffset = (int)(curHeaderOffset - iDataPtr) + iHeader.HeaderSize;
            }
        }

        private static void EnsureInBuffer(int aBufferLength, long aOffset, int aSize)
        {
            // The offset is a long, so the sum is done in long arithmetic and cannot wrap.
            if (aOffset < 0 || aOffset + aSize > aBufferLength)
                throw new InvalidDataException("Defect record lies outside the blob data.");
        }
    }
}
