using System;

namespace Native
{
    /// <summary>
    /// Defect streams of the defect files. A blob's pixels are run-length coded over its bounding
    /// box, row by row: each RLE block is a pair (pixels skipped, pixels set). Version 0 stores the
    /// pairs as two Int32; later versions compress each length (<see cref="UncompressRLELength"/>).
    /// A BGR stream follows the block table with 3 bytes (blue, green, red) per set pixel.
    /// </summary>
    public unsafe partial class ExclusiveNativeBuffer
    {
        /// <summary>Reads one length: 7 bits a byte, low bits first, the high bit set on all but the last byte.</summary>
        public static int UncompressRLELength(ref byte* p)
        {
            int value = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = *p++;
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                    return value;
            }
        }

        /// <summary>Writes one length in the form <see cref="UncompressRLELength"/> reads.</summary>
        public static void CompressRLELength(ref byte* p, int value)
        {
            while (value >= 0x80)
            {
                *p++ = (byte)(value | 0x80);
                value >>= 7;
            }
            *p++ = (byte)value;
        }

        public void ReconstructByteMaskDefectStream(IntPtr src, int left, int top, int width, int height, int rleBlocks, byte gray)
            => Reconstruct((byte*)src, false, left, top, width, height, rleBlocks, gray, null);

        public void ReconstructByteMaskCompressedDefectStream(IntPtr src, int left, int top, int width, int height, int rleBlocks, byte gray)
            => Reconstruct((byte*)src, true, left, top, width, height, rleBlocks, gray, null);

        public void ReconstructBgrDefectStream(IntPtr src, int left, int top, int width, int height, int rleBlocks)
            => Reconstruct((byte*)src, false, left, top, width, height, rleBlocks, 0, (byte*)src + 8L * rleBlocks);

        public void ReconstructBgrCompressedDefectStream(IntPtr src, int left, int top, int width, int height, int rleBlocks, int rleSize)
            => Reconstruct((byte*)src, true, left, top, width, height, rleBlocks, 0, (byte*)src + rleSize);

        /// <summary>Sets the coded pixels: to gray in every byte, or to the BGR colours that follow (opaque).</summary>
        private void Reconstruct(byte* rle, bool compressed, int left, int top, int width, int height, int rleBlocks, byte gray, byte* bgr)
        {
            if (width <= 0)
                return;
            long position = 0, end = (long)width * height;
            for (int i = 0; i < rleBlocks && position < end; i++)
            {
                int skip, count;
                if (compressed)
                {
                    skip = UncompressRLELength(ref rle);
                    count = UncompressRLELength(ref rle);
                }
                else
                {
                    skip = ((int*)rle)[0];
                    count = ((int*)rle)[1];
                    rle += 8;
                }
                position += skip;
                for (; count > 0 && position < end; count--, position++)
                {
                    int x = left + (int)(position % width), y = top + (int)(position / width);
                    byte* p = x >= 0 && x < Width && y >= 0 && y < Height ? Row(y) + x * BytesPerPixel : null;
                    if (bgr != null)
                    {
                        if (p != null && BytesPerPixel == 4)
                            *(uint*)p = 0xFF000000u | (uint)(bgr[2] << 16 | bgr[1] << 8 | bgr[0]);
                        else if (p != null)
                            *p = (byte)((bgr[0] * 29 + bgr[1] * 150 + bgr[2] * 77) >> 8);
                        bgr += 3;
                    }
                    else if (p != null)
                        ImagingCore.Memory.memset(p, gray, BytesPerPixel);
                }
            }
        }
    }
}
