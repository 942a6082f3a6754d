using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using TubeContracts.Inspection.Buffers;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// Where the blob filter wrote the defect blobs of one repeat into the blob ring buffer: one
    /// record a blob (DefectHeaderV3, then its run-length coded pixels over the bounding box) from
    /// StartPos on, Size bytes in all.
    /// </summary>
    public class DefectStreamInfo : IDefectStreamInfo
    {
        /// <summary>The stream of a repeat without blobs.</summary>
        public static readonly DefectStreamInfo Empty = new DefectStreamInfo();

        // Fields, so the inspection can fill them as out arguments.
        public DefectMask m_DefectiveImages;
        public DefectPixelCounts m_DefectivePixelsPerImage;

        public DefectMask DefectiveImages => m_DefectiveImages;

        public DefectPixelCounts DefectivePixelsPerImage => m_DefectivePixelsPerImage;

        public List<DefectArea> DefectAreas { get; set; } = new List<DefectArea>();

        public int WrittenBlobs { get; set; }

        public int IgnoredBlobs { get; set; }

        public long Size { get; set; }

        public long StartPos { get; set; }

        public IByteRingBuffer DataBuffer { get; set; }

        /// <summary>Set once every blob is in the ring buffer (the writer may still be at work).</summary>
        public ManualResetEvent CompletelyWritten { get; } = new ManualResetEvent(true);

        /// <summary>
        /// The pixels of every blob with data, read back from the ring buffer, with the blob's
        /// defect flags. Version 0 records hold the runs as two Int32, later ones compressed.
        /// </summary>
        public IEnumerable<(Point point, nqDefectBlobFlags Flags)> GetDefectivePixels()
        {
            var headerSize = Marshal.SizeOf(typeof(DefectHeaderV3));
            foreach (var area in DefectAreas)
            {
                if (!area.HasData || DataBuffer == null)
                {
                    continue;
                }
                var headerBytes = new byte[headerSize];
                DataBuffer.Read(area.BlobHeaderOffset, headerBytes, 0, headerSize);
                var handle = GCHandle.Alloc(headerBytes, GCHandleType.Pinned);
                var header = (DefectHeaderV3)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(DefectHeaderV3));
                handle.Free();
                var rle = new byte[header.RLESize];
                DataBuffer.Read(area.BlobHeaderOffset + header.HeaderSize, rle, 0, rle.Length);
                foreach (var point in Decode(header, rle))
                {
                    yield return (point, header.DefectFlags);
                }
            }
        }

        private static IEnumerable<Point> Decode(DefectHeaderV3 header, byte[] rle)
        {
            int width = header.x2 - header.x1 + 1;
            long end = (long)width * (header.y2 - header.y1 + 1);
            long position = 0;
            int index = 0;
            for (int block = 0; block < header.NumberOfRLEBlocks && position < end; block++)
            {
                int skip, count;
                if (header.Version == 0)
                {
                    skip = System.BitConverter.ToInt32(rle, index);
                    count = System.BitConverter.ToInt32(rle, index + 4);
                    index += 8;
                }
                else
                {
                    skip = ReadLength(rle, ref index);
                    count = ReadLength(rle, ref index);
                }
                position += skip;
                for (; count > 0 && position < end; count--, position++)
                {
                    yield return new Point(header.x1 + (int)(position % width), header.y1 + (int)(position / width));
                }
            }
        }

        /// <summary>7 bits a byte, low bits first, the high bit set on all but the last byte.</summary>
        private static int ReadLength(byte[] data, ref int index)
        {
            int value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = data[index++];
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }
        }
    }
}
