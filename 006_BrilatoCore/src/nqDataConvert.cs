/*
 * Converts pixel rows between byte layouts. Shuffle dispatches on the data format to a plain
 * 4-byte copy, a 4-byte swap of bytes 0 and 2, or a 4-byte to 3-byte conversion, and each of these
 * returns the number of output bytes written. BitmapToBufferWithPixelFormat locks a bitmap and
 * copies its pixels into a native buffer. It copies two pixels per 64-bit word when both widths
 * are even and one 32-bit pixel at a time otherwise, optionally masking each pixel.
 */
using System;

namespace Brilato.Core
{
    public static class nqDataConvert
    {
        /// <summary>
        /// Translates formats between Micro-E and Windows.
        /// </summary>
        /// <param name="aInput">Input buffer with 8 bit per component data.</param>
        /// <param name="aOutput">Output buffer with 8 bit per component data.</param>
        /// <param name="aWidth">Image width in pixels.</param>
        /// <param name="aFormat">Data format.</param>
        /// <param name="aReverse">True if this method is used to send data from Windows to CXP.</param>
        /// <returns>Number of bytes written to output buffer.</returns>
        public static int Shuffle(byte[] aInput, byte[] aOutput, int aWidth, nqDataFormat aFormat, bool aReverse)
        {
            if (aInput == null)
            {
                throw new ArgumentNullException(nameof(aInput));
            }

            if (aOutput == null)
            {
                throw new ArgumentNullException(nameof(aOutput));
            }

            // Formats without a case fall through to return 0, and nothing is written to the
            // output.
            switch (aFormat)
            {
                case nqDataFormat.dfBGRA: return Copy(
                    aInput: aInput, 
                    aOutput: aOutput, 
                    aWidth: aWidth);
                case nqDataFormat.dfRGBA: return ShuffleRGBA(
                    aInput: aInput, 
                    aOutput: aOutput, 
                    aWidth: aWidth, 
                    aReverse: aReverse);
                case nqDataFormat.dfRGB:
                    return ShuffleRGB(
                        aInput: aInput,
                        aOutput: aOutput,
                        aWidth: aWidth, 
                        aReverse: aReverse);
            }

            return 0;
        }

        static int Copy(byte[] aInput, byte[] aOutput, int aWidth)
        {
            int level = 0;

            // Four bytes per pixel, copied unchanged; for example, a width of 3 copies and returns
            // 12 bytes.
            for (int i = 0; i < aWidth; i++)
            {
                aOutput[level] = aInput[level];
                aOutput[level + 1] = aInput[level + 1];
                aOutput[level + 2] = aInput[level + 2];
                aOutput[level + 3] = aInput[level + 3];
                level += 4;
            }

            return level;
        }

        static int ShuffleRGBA(byte[] aInput, byte[] aOutput, int aWidth, bool aReverse)
        {
            int level = 0;

            if (!aReverse)
            {
                for (int i = 0; i < aWidth; i++)
                {
                    // Bytes 0 and 2 of each 4-byte pixel are swapped. Because a swap is its own
                    // inverse, the reverse branch produces the same result.
                    aOutput[level] = aInput[level + 2];
                    aOutput[level + 1] = aInput[level + 1];
                    aOutput[level + 2] = aInput[level];
                    aOutput[level + 3] = aInput[level + 3];
                    level += 4;
                }
            }
            else
            {
                for (int i = 0; i < aWidth; i++)
                {
                    aOutput[level + 2] = aInput[level];
                    aOutput[level + 1] = aInput[level + 1];
                    aOutput[level] = aInput[level + 2];
                    aOutput[level + 3] = aInput[level + 3];
                    level += 4;
                }
            }

            return level;
        }

        static int ShuffleRGB(byte[] aInput, byte[] aOutput, int aWidth, bool aReverse)
        {
            int levelInput = 0;
            int levelOutput = 0;

            if (!aReverse)
            {
                // Forward direction: reads 4 bytes and writes 3 per pixel, dropping byte 3 and
                // swapping bytes 0 and 2. A width of 2 reads 8 bytes and returns 6.
                for (int i = 0; i < aWidth; i++)
                {
                    aOutput[levelOutput] = aInput[levelInput + 2];
                    aOutput[levelOutput + 1] = aInput[levelInput + 1];
                    aOutput[levelOutput + 2] = aInput[levelInput];

                    levelInput += 4;
                    levelOutput += 3;
                }
            }
            else
            {
                // Reverse direction: reads 3 bytes and writes 4 per pixel, setting byte 3 to 255.
                // A width of 2 reads 6 bytes and returns 8.
                for (int i = 0; i < aWidth; i++)
                {
                    aOutput[levelOutput + 2] = aInput[levelInput];
                    aOutput[levelOutput + 1] = aInput[levelInput + 1];
                    aOutput[levelOutput] = aInput[levelInput + 2];
                    aOutput[levelOutput + 3] = 255;

                    levelInput += 3;
                    levelOutput += 4;
                }
            }

            return levelOutput;
        }

        /// <summary>
        /// Converts a Bitmap image into a native buffer
        /// </summary>
        public static void BitmapToBufferWithPixelFormat(System.Drawing.Bitmap aBitmap, Native.ExclusiveNativeBuffer aBuffer, System.Drawing.Imaging.PixelFormat aPixelFormat, bool aClearAlpha)
        {
            if (aBitmap == null)
            {
                throw new ArgumentNullException(nameof(aBitmap));
            }
            if (aBuffer == null)
            {
                throw new ArgumentNullException(nameof(aBuffer));
            }

            // The buffer must be at least as wide and as tall as the bitmap, because each bitmap
            // row is written at the start of the buffer row with the same index.
            if (aBuffer.Width < aBitmap.Width || aBuffer.Height < aBitmap.Height)
            {
                throw new Exception("One of destination buffer dimensions is less than source bitmap dimension.");
            }

            System.Drawing.Rectangle lBmpR = new System.Drawing.Rectangle(0, 0, aBitmap.Width, aBitmap.Height);
            var lBitData = aBitmap.LockBits(lBmpR, System.Drawing.Imaging.ImageLockMode.ReadOnly, aPixelFormat);

            const long pixelSize = 4;
            const long int64PixelSize = pixelSize * 2;

            long srcBmpRowWeight = aBitmap.Width;
            long dstBufRowWeight = aBuffer.Width;

            // Pixel pairs per row. The 64-bit path is chosen only when both widths are even, so no
            // pair crosses a row end.
            ulong lPixPerRow = (ulong)(aBitmap.Width / 2);
            ulong lInt64PerRow = (ulong)(aBuffer.Width / 2);
            bool twoPixelsTriggerPossible = (long)(lPixPerRow * 2) == aBitmap.Width && (long)(lInt64PerRow * 2) == aBuffer.Width;

            IntPtr lBmpMask = lBitData.Scan0;
            IntPtr lBufferMask = aBuffer.MemoryPtr;

            if (twoPixelsTriggerPossible)
            {
                
                // When aClearAlpha is false the mask is all ones and pixels pass through
                // unchanged; otherwise this constant is ANDed with each pair of pixels.
                ulong cleanup = (ulong)(aClearAlpha? 72057589759737855 : -1);
                unsafe
                {
                    ulong* lBmpBegin = ((ulong*)lBmpMask.ToPointer());
                    ulong* lBufferBegin = ((ulong*)lBufferMask.ToPointer());

                    for (ulong v = 0; v < (ulong)aBitmap.Height; v++)
                    {
                        for (ulong u = 0; u < lPixPerRow; u++)
                        {
                            // The source offset treats bitmap rows as exactly Width × 4 bytes,
                            // while the destination advances by the buffer width. Example: bitmap
                            // width 6, buffer width 8, row 1 and pair 0 give source word 3 and
                            // destination word 4, at byte offsets 24 and 32.
                            ulong srcIndex = lPixPerRow * v + u;
                            ulong DstIndex = lInt64PerRow * v + u;
                            var lPix = *(ulong*)((long)lBmpBegin + (long)(srcIndex * int64PixelSize));
                            lPix = lPix & cleanup;
                            *(ulong*)((long)lBufferBegin + (long)(DstIndex * int64PixelSize)) = lPix;
                        }
                    }
                }
            }
            else
            {
                // The same choice as the 64-bit path, applied to a single 32-bit pixel.
                uint cleanup = (uint)(aClearAlpha ? 16777215 : -1);
                unsafe
                {
                    uint* lBmpBegin = ((uint*)lBmpMask.ToPointer());
                    uint* lBufferBegin = ((uint*)lBufferMask.ToPointer());

                    for (long v = 0; v < aBitmap.Height; v++)
                    {
                        for (long u = 0; u < srcBmpRowWeight; u++)
                        {
                            long srcIndex = srcBmpRowWeight * v + u;
                            long DstIndex = dstBufRowWeight * v + u;
                            var lPix = *(uint*)((long)lBmpBegin + (srcIndex * pixelSize));
                            lPix = lPix & cleanup;
                            *(uint*)((long)lBufferBegin + (DstIndex * pixelSize)) = lPix;
                        }
                    }
                }
            }

            // The used size is set to the bitmap size, which may be smaller than the buffer's
            // allocated size.
            aBuffer.ColumnsInUse = aBitmap.Width;
            aBuffer.RowsInUse = aBitmap.Height;

            aBitmap.UnlockBits(lBitData);
        }
    }
}
