/*
 * Copies and fills raw unmanaged memory: memcpy passes the byte count to Buffer.MemoryCopy as both
 * the length and the destination limit, and memset writes eight bytes at a time before finishing
 * byte by byte.
 */
using System;

namespace ImagingCore
{
    /// <summary>Block copy and fill of unmanaged memory.</summary>
    public static unsafe class Memory
    {
        public static void memcpy(IntPtr dest, IntPtr src, ulong count)
            => Buffer.MemoryCopy(src.ToPointer(), dest.ToPointer(), count, count);

        public static void memcpy(void* dest, void* src, ulong count) => Buffer.MemoryCopy(src, dest, count, count);

        public static void memset(void* dest, int value, int count) => memset(dest, value, (long)count);

        public static void memset(void* dest, int value, long count)
        {
            byte* d = (byte*)dest;
            // Repeats the low byte of value in all eight bytes, e.g. 0x7F gives
            // 0x7F7F7F7F7F7F7F7F.
            ulong pattern = (byte)value * 0x0101010101010101UL;
            for (; count >= 8; count -= 8, d += 8)
                *(ulong*)d = pattern;
            for (; count > 0; count--)
                *d++ = (byte)value;
        }
    }
}
