using System;
using TubeContracts.Inspection.Buffers;

namespace TubeRecorder
{
    /// <summary>
    /// The ring buffer the inspection writes the defect blobs of each image into; the roll map
    /// reads them back by position while they are not overwritten.
    /// </summary>
    public class ByteRingBuffer : IByteRingBuffer
    {
        private readonly byte[] m_Data;
        private readonly object m_Lock = new object();

        public ByteRingBuffer(long capacity)
        {
            m_Data = new byte[capacity];
        }

        public int Capacity => m_Data.Length;

        public long WritePosition { get; private set; }

        /// <summary>Appends the bytes and returns the running position they start at.</summary>
        public long Write(byte[] data, int offset, int count)
        {
            if (count > Capacity)
                throw new ArgumentOutOfRangeException(nameof(count), "More data than the ring holds.");
            lock (m_Lock)
            {
                var start = WritePosition;
                Copy(data, offset, m_Data, (int)(start % Capacity), count, true);
                WritePosition += count;
                return start;
            }
        }

        /// <summary>Reads bytes written at the running position; throws if they were overwritten meanwhile.</summary>
        public void Read(long position, byte[] buffer, int offset, int count)
        {
            lock (m_Lock)
            {
                if (position < WritePosition - Capacity || position + count > WritePosition)
                    throw new ArgumentOutOfRangeException(nameof(position), "The data is no longer (or not yet) in the ring.");
                Copy(m_Data, (int)(position % Capacity), buffer, offset, count, false);
            }
        }

        private void Copy(byte[] source, int sourceIndex, byte[] target, int targetIndex, int count, bool intoRing)
        {
            var ringIndex = intoRing ? targetIndex : sourceIndex;
            var first = Math.Min(count, Capacity - ringIndex);
            Buffer.BlockCopy(source, sourceIndex, target, targetIndex, first);
            if (first < count)
            {
                if (intoRing)
                    Buffer.BlockCopy(source, sourceIndex + first, target, 0, count - first);
                else
                    Buffer.BlockCopy(source, 0, target, targetIndex + first, count - first);
            }
        }
    }
}
