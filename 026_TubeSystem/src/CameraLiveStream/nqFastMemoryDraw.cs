using System;

namespace TubeSystem.CameraLiveStream
{
    /// <summary>
    /// Draws numbers as seven-segment digits straight into 32-bit pixel memory.
    /// </summary>
    public static class nqFastMemoryDraw
    {
        public const int DigitWidth = 8;
        public const int DigitHeight = 14;
        private const int Stroke = 2;

        /// <summary>Segments a..g per digit, bit 0 = a (top) ... bit 6 = g (middle).</summary>
        private static readonly byte[] Segments = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

        /// <summary>Colour index 0 white, 1 green, 2 red (BGRA).</summary>
        private static readonly uint[] Colors = { 0xFFFFFFFF, 0xFF00FF00, 0xFFFF0000 };

        /// <summary>
        /// Writes value with the given number of digits (leading zeros; higher digits cut off) at
        /// x, y of an image widthInPixels wide: the digit cells are blacked and the lit segments
        /// drawn in the colour of colorIndex.
        /// </summary>
        public static unsafe void DrawSegmentCode(IntPtr image, int widthInPixels, int x, int y, long value, int digits, int space, int colorIndex)
        {
            uint* pixels = (uint*)image;
            uint color = Colors[Math.Max(0, Math.Min(Colors.Length - 1, colorIndex))];
            long rest = Math.Abs(value);
            for (int d = digits - 1; d >= 0; d--)
            {
                int left = x + d * (DigitWidth + space);
                byte lit = Segments[rest % 10];
                rest /= 10;
                for (int row = 0; row < DigitHeight; row++)
                {
                    for (int col = 0; col < DigitWidth; col++)
                    {
                        int px = left + col;
                        if (px < 0 || px >= widthInPixels)
                            continue;
                        pixels[(long)(y + row) * widthInPixels + px] = IsLit(lit, col, row) ? color : 0xFF000000;
                    }
                }
            }
        }

        private static bool IsLit(byte lit, int col, int row)
        {
            int middle = DigitHeight / 2 - Stroke / 2;
            bool top = row < Stroke, center = row >= middle && row < middle + Stroke, bottom = row >= DigitHeight - Stroke;
            bool leftEdge = col < Stroke, rightEdge = col >= DigitWidth - Stroke;
            bool upper = row < middle + Stroke, lower = row >= middle;
            return (lit & 0x01) != 0 && top
                || (lit & 0x02) != 0 && rightEdge && upper
                || (lit & 0x04) != 0 && rightEdge && lower
                || (lit & 0x08) != 0 && bottom
                || (lit & 0x10) != 0 && leftEdge && lower
                || (lit & 0x20) != 0 && leftEdge && upper
                || (lit & 0x40) != 0 && center;
        }
    }
}
