/*
 * Runs 3x3 neighbourhood filters over images held in native buffers: dilation takes the largest
 * value in each window, erosion the smallest, and averaging the truncated mean. The kernels cast
 * each buffer's MemoryPtr to an int or uint pointer. They find pixel (row i, column j) at i *
 * stride + j and work only inside the rows and columns in use. Each two-buffer kernel handles
 * interior pixels with the full 3x3 window, then the edges with six values and the corners with
 * four, so nothing is padded. Public entry points apply one single-plane kernel to the R, G and B
 * planes of a tuple in turn. The loop helpers alternate between the output and a temporary buffer
 * so the last of several passes lands in the output.
 */
using System;
using Native;
using static System.Math;

namespace Brilato.Core
{
    /// <summary>
    /// Holds no state of its own; every method works only on the buffers passed to it. The kernels
    /// take the stride and the size in use from the input buffer alone and index the output with
    /// the same offsets. Input and output must therefore share a row layout, and the output must be
    /// at least as large as the input's area in use.
    /// </summary>
    public static class nqMorph
    {
        #region Dilate and Erode
        /// <summary>
        /// Dilates a packed 0x00RRGGBB image in place. For each interior pixel the blue (bits 0-7),
        /// green (bits 8-15) and red (bits 16-23) bytes each become the maximum of that byte over
        /// the 3x3 window. Row 0, the last row and the first and last columns in use are not
        /// visited, so they keep their values. Results go back into the same buffer in row order,
        /// so the three upper neighbours and the left neighbour are read after this pass has
        /// already rewritten them.
        /// </summary>
        private static unsafe void Dilate(ExclusiveNativeBuffer aInBuffer)
        {
            // MemoryPtr is treated as the first pixel of row 0, and Width as the number of ints
            // per row. Width can exceed ColumnsInUse, in which case the extra ints at the end of
            // each row are never touched.
            IntPtr InMem = aInBuffer.MemoryPtr;
            int InStride = aInBuffer.Width;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            int* InPixels = (int*)InMem.ToPointer();
            // Starting at 1 and stopping one short of the size in use keeps the whole window
            // inside the area in use. With fewer than three rows or columns in use, no pixel is
            // changed.
            for (int i = 1; i < RowsInUse - 1; i++)
            {
                // Each j is the centre column; j - 1 and j + 1 are always between 0 and
                // ColumnsInUse - 1 here.
                for (int j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Central pixels */
                    int center9Blue = InPixels[i * InStride + j] & 0xFF;
                    // Shifting before masking isolates one byte. For example, 0x00A0B0C0 gives
                    // blue 0xC0, green 0xB0 and red 0xA0. Bits 24-31 of every input pixel are
                    // never read.
                    int center9Green = (InPixels[i * InStride + j] >> 8) & 0xFF;
                    int center9Red = (InPixels[i * InStride + j] >> 16) & 0xFF;
                    /* First row of the kernel */
                    int block00Blue = InPixels[(i - 1) * InStride + j - 1] & 0xFF;
                    int block00Green = (InPixels[(i - 1) * InStride + j - 1] >> 8) & 0xFF;
                    int block00Red = (InPixels[(i - 1) * InStride + j - 1] >> 16) & 0xFF;
                    int block01Blue = InPixels[(i - 1) * InStride + j] & 0xFF;
                    int block01Green = (InPixels[(i - 1) * InStride + j] >> 8) & 0xFF;
                    int block01Red = (InPixels[(i - 1) * InStride + j] >> 16) & 0xFF;
                    int block02Blue = InPixels[(i - 1) * InStride + j + 1] & 0xFF;
                    int block02Green = (InPixels[(i - 1) * InStride + j + 1] >> 8) & 0xFF;
                    int block02Red = (InPixels[(i - 1) * InStride + j + 1] >> 16) & 0xFF;
                    /* Second row of the kernel */
                    int block10Blue = InPixels[i * InStride + j - 1] & 0xFF;
                    int block10Green = (InPixels[i * InStride + j - 1] >> 8) & 0xFF;
                    int block10Red = (InPixels[i * InStride + j - 1] >> 16) & 0xFF;
                    int block12Blue = InPixels[i * InStride + j + 1] & 0xFF;
                    int block12Green = (InPixels[i * InStride + j + 1] >> 8) & 0xFF;
                    int block12Red = (InPixels[i * InStride + j + 1] >> 16) & 0xFF;
                    /* Third row of the kernel */
                    int block20Blue = InPixels[(i + 1) * InStride + j - 1] & 0xFF;
                    int block20Green = (InPixels[(i + 1) * InStride + j - 1] >> 8) & 0xFF;
                    int block20Red = (InPixels[(i + 1) * InStride + j - 1] >> 16) & 0xFF;
                    int block21Blue = InPixels[(i + 1) * InStride + j] & 0xFF;
                    int block21Green = (InPixels[(i + 1) * InStride + j] >> 8) & 0xFF;
                    int block21Red = (InPixels[(i + 1) * InStride + j] >> 16) & 0xFF;
                    int block22Blue = InPixels[(i + 1) * InStride + j + 1] & 0xFF;
                    int block22Green = (InPixels[(i + 1) * InStride + j + 1] >> 8) & 0xFF;
                    int block22Red = (InPixels[(i + 1) * InStride + j + 1] >> 16) & 0xFF;
                    /* Calculating dilation */
                    int outRed = Max(Max(Max(block00Red,block01Red), Max(block02Red,block10Red)),
                                   Max(Max(block12Red,block20Red), Max(block21Red,block22Red)));
                    // The centre is folded in after the eight neighbours. Maximum is
                    // order-independent, so the grouping only shapes the comparison tree and not
                    // the result.
                    outRed = Max(outRed, center9Red);
                    int outGreen = Max(Max(Max(block00Green,block01Green), Max(block02Green,block10Green)),
                                   Max(Max(block12Green,block20Green), Max(block21Green,block22Green)));
                    outGreen = Max(outGreen, center9Green);
                    int outBlue = Max(Max(Max(block00Blue,block01Blue), Max(block02Blue,block10Blue)),
                                   Max(Max(block12Blue,block20Blue), Max(block21Blue,block22Blue)));
                    outBlue = Max(outBlue, center9Blue);
                    // Each byte is at most 255, so the shifted values cannot carry into one
                    // another. Red returns to bit 16 and green to bit 8, and the top byte of the
                    // stored pixel is always zero, whatever it held before.
                    int outColor = (outRed << 16) + (outGreen << 8) + outBlue;
                    // This write lands in the buffer being read. The pixel to the right and the
                    // pixels of the next row therefore see this new value as their left or upper
                    // neighbour.
                    InPixels[i * InStride + j] = outColor;
                }
            }
        }

        /// <summary>
        /// Applies DilateRawChannel aTimes times in a row, so the effect spreads one pixel further
        /// per pass. Passes alternate between aOutBuffer and aTmpLoopBuffer; aInBuffer is only
        /// read. The parity of aTimes picks the first target so that the last pass always writes
        /// aOutBuffer. All three buffers must have the same stride, because each pass indexes its
        /// output with its input's Width.
        /// </summary>
        private static void DilateRawChannelLoop(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer, ExclusiveNativeBuffer aTmpLoopBuffer, int aTimes)
        {
            // Counts of zero or below are rejected before any buffer is read or written.
            if (aTimes < 1)
            {
                throw new ArgumentOutOfRangeException("aTimes", "Parameter aTimes must have a value of 1 or bigger");
            }
            else if (aTimes == 1)
            {
                // A single pass needs no temporary buffer, so aTmpLoopBuffer is left untouched
                // here.
                DilateRawChannel(aInBuffer, aOutBuffer);
            }
            else
            {
                // temp is true for an even count. For aTimes = 3: temp false, pass 1 goes In to
                // Out, then temp true; pass 2 goes Out to Tmp, then temp false; pass 3 goes Tmp to
                // Out. For aTimes = 2: pass 1 goes In to Tmp, then pass 2 goes Tmp to Out.
                bool temp = (aTimes % 2) == 0;
                //Writing to aTmpLoopBuffer if it has an Even number of loops or to aOutBuffer if it has an Odd number of loops
                if (temp)
                {
                    DilateRawChannel(aInBuffer, aTmpLoopBuffer);
                }
                else
                {
                    DilateRawChannel(aInBuffer, aOutBuffer);
                }
                // After this flip, temp is true when the latest pass wrote aOutBuffer and false
                // when it wrote aTmpLoopBuffer. The loop body uses that to pick the next pair.
                temp = !temp;
                //Writing from aTmpLoopBuffer to aOutBuffer and viceversa as needed for a Number of aTimes
                for (int i = 2; i <= aTimes; i++)
                {
                    if (!temp)
                    {
                        DilateRawChannel(aTmpLoopBuffer, aOutBuffer);
                    }
                    else
                    {
                        DilateRawChannel(aOutBuffer, aTmpLoopBuffer);
                    }
                    temp = !temp;
                }
            }
        }

        /// <summary>
        /// Dilates the R, G and B planes of the tuple one at a time, each into the matching plane
        /// of aOutBuffer. Each plane is handled as a whole-int plane by DilateRawChannel. Both
        /// tuples are checked for null before any plane is touched. The planes run in R, G, B
        /// order, so an exception on a later plane leaves the earlier output planes already
        /// written.
        /// </summary>
        public static void DilateRawRGBChannels(ExclusiveNativeBufferRGBTuple aInBuffer, ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            if (aInBuffer == null)
            {
                throw new ArgumentNullException("aInBuffer");
            }
            else if (aOutBuffer == null)
            {
                throw new ArgumentNullException("aOutBuffer");
            }
            else
            {
                DilateRawChannel(aInBuffer.R, aOutBuffer.R);
                DilateRawChannel(aInBuffer.G, aOutBuffer.G);
                DilateRawChannel(aInBuffer.B, aOutBuffer.B);
            }
        }

        /// <summary>
        /// Dilates a single plane. Each output value is the largest whole int in the pixel's
        /// neighbourhood within the area in use; no bytes are split out, so this suits planes
        /// holding one value per int. Interior pixels use all nine values, edge pixels the six that
        /// exist and corners the four of their 2x2 block. The input is only read and every result
        /// goes to aOutBuffer. That lets a window always see original values, and it is why the
        /// input and output must be distinct.
        /// </summary>
        private static unsafe void DilateRawChannel(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            IntPtr InMem = aInBuffer.MemoryPtr;
            IntPtr OutMem = aOutBuffer.MemoryPtr;
            int InStride = aInBuffer.Width;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            int* InPixels = (int*)InMem.ToPointer();
            int* OutPixels = (int*)OutMem.ToPointer();
            // i and j are declared outside the loops because later sections reuse the value i
            // keeps after a loop ends. When RowsInUse is at least 2, that value is RowsInUse - 1,
            // the last row in use.
            int i;
            int j;
            // Interior rows only; row 0 and the last row are done by the edge loops below.
            for (i = 1; i < RowsInUse - 1; i++)
            {
                for (j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Central pixels */
                    int center9 = InPixels[i * InStride + j];
                    /* First row of the kernel */
                    int block00 = InPixels[(i - 1) * InStride + j - 1];
                    int block01 = InPixels[(i - 1) * InStride + j];
                    int block02 = InPixels[(i - 1) * InStride + j + 1];
                    /* Second row of the kernel */
                    int block10 = InPixels[i * InStride + j - 1];
                    int block12 = InPixels[i * InStride + j + 1];
                    /* Third row of the kernel */
                    int block20 = InPixels[(i + 1) * InStride + j - 1];
                    int block21 = InPixels[(i + 1) * InStride + j];
                    int block22 = InPixels[(i + 1) * InStride + j + 1];/* Calculating dilation */
                    int outValue = Max(Max(Max(block00,block01), Max(block02,block10)),
                                   Max(Max(block12,block20), Max(block21,block22)));
                    // With nine values in the window, the output is never smaller than the input
                    // at the same pixel.
                    outValue = Max(outValue, center9);
                    // The output row uses the input's stride, so aOutBuffer is expected to have
                    // the same Width.
                    OutPixels[i * InStride + j] = outValue;
                }
            }

            /* upper line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Row 0 has no row above, so the window is the 2x3 block of rows 0 and 1 around
                // column j. Here block01 is the centre and block11 is the pixel directly below it.
                int block00 = InPixels[j - 1];
                int block01 = InPixels[j];
                int block02 = InPixels[j + 1];
                int block10 = InPixels[InStride + j - 1];
                int block11 = InPixels[InStride + j];
                int block12 = InPixels[InStride + j + 1];/* Calculating dilation */
                int outValue = Max(Max(Max(block00,block01), Max(block02,block10)),
                                   Max(Max(block12,block11), block11));
                // Top-edge results go to row 0 of the output.
                OutPixels[j] = outValue;
            }
            /* Bottom line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // i still holds RowsInUse - 1 from the interior loop, so this is the last row;
                // with RowsInUse = 5 the loop leaves i = 4. The window is the centre, its two row
                // neighbours and the three pixels above. block11 here names the right neighbour.
                int center9 = InPixels[i * InStride + j];
                int block00 = InPixels[(i - 1) * InStride + j - 1];
                int block01 = InPixels[(i - 1) * InStride + j];
                int block02 = InPixels[(i - 1) * InStride + j + 1];
                int block10 = InPixels[i * InStride + j - 1];
                int block11 = InPixels[i * InStride + j + 1];/* Calculating dilation */
                int outValue = Max(Max(Max(center9,block00), Max(block01,block02)),
                                   Max(block10,block11));
                // With RowsInUse = 2 the interior loop never runs and i stays 1, so this still
                // addresses the last row.
                OutPixels[i * InStride + j] = outValue;
            }
            /* Left column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Column 0 has no left neighbour, so the window is rows i - 1 to i + 1 across
                // columns 0 and 1, six values in all. This loop reassigns i, and it ends again at
                // RowsInUse - 1.
                int center9 = InPixels[InStride * i];
                int block00 = InPixels[InStride * (i - 1)];
                int block01 = InPixels[InStride * (i - 1) + 1];
                int block10 = InPixels[InStride * (i)+1];
                int block20 = InPixels[InStride * (i + 1)];
                int block21 = InPixels[InStride * (i + 1) + 1];/* Calculating dilation */
                int outValue = Max(Max(Max(center9,block00), Max(block01,block10)),
                                   Max(block20,block21));
                // Index InStride * i is column 0 of row i.
                OutPixels[InStride * i] = outValue;
            }
            /* Right column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // ColumnsInUse - 1 is the last column in use and ColumnsInUse - 2 is its left
                // neighbour. Columns from ColumnsInUse up to Width are neither read nor written.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                int block20 = InPixels[(i + 1) * InStride + ColumnsInUse - 2];
                int block21 = InPixels[(i + 1) * InStride + ColumnsInUse - 1];/* Calculating dilation */
                int outValue = Max(Max(Max(center9,block00), Max(block01,block10)),
                                   Max(block20,block21));
                // After this loop i is RowsInUse - 1 again (1 when RowsInUse is 2). The two lower
                // corner blocks below use it as the last row.
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            /* Upper left corner pixel */
            {
                // The corner window is the 2x2 block of rows 0-1 and columns 0-1. The repeated
                // block10 and block11 arguments do not change a maximum.
                int block00 = InPixels[0];
                int block01 = InPixels[1];
                int block10 = InPixels[InStride];
                int block11 = InPixels[InStride + 1];/* Calculating dilation */
                int outValue = Max(Max(Max(block00,block01), Max(block11,block10)),
                                   Max(Max(block11,block10), block11));
                OutPixels[0] = outValue;
            }
            /* Lower left corner pixel */
            {
                // Lower left corner: the last row and the row above it, across columns 0 and 1.
                int center9 = InPixels[i * InStride];
                int block00 = InPixels[(i - 1) * InStride];
                int block01 = InPixels[(i - 1) * InStride + 1];
                int block10 = InPixels[i * InStride + 1];/* Calculating dilation */
                int outValue = Max(Max(center9,block00), Max(block01,block10));
                OutPixels[i * InStride] = outValue;
            }
            /* Upper right corner pixel */
            {
                // Upper right corner: columns ColumnsInUse - 2 and ColumnsInUse - 1 of rows 0 and
                // 1. These indexes and the ones in the other corners assume at least two rows and
                // two columns in use.
                int block00 = InPixels[ColumnsInUse - 2];
                int block01 = InPixels[ColumnsInUse - 1];
                int block10 = InPixels[InStride + ColumnsInUse - 2];
                int block11 = InPixels[InStride + ColumnsInUse - 1];/* Calculating dilation */
                int outValue = Max(Max(block00,block01), Max(block10,block11));
                OutPixels[ColumnsInUse - 1] = outValue;
            }/* lower right corner pixel */
            {
                // Lower right corner: again relies on i being the last row index left by the
                // right-column loop.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];/* Calculating dilation */
                int outValue = Max(Max(center9,block00), Max(block01,block10));
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            // The output takes on the input's size in use, so a following pass, such as the next
            // one in DilateRawChannelLoop, works on the same area.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
        }

        /// <summary>
        /// Allocates an output with CloneEmpty and dilates into it, returning the new buffer; the
        /// input is left unchanged. Every pixel inside the size in use is written, so those results
        /// do not depend on what the new memory held.
        /// </summary>
        private static ExclusiveNativeBuffer DilateRawChannel(ExclusiveNativeBuffer aInBuffer)
        {
            ExclusiveNativeBuffer OutBuffer = aInBuffer.CloneEmpty();
            DilateRawChannel(aInBuffer, OutBuffer);
            return OutBuffer;
        }

        #region Erode
        /// <summary>
        /// Erodes a packed 0x00RRGGBB image in place, using the same window and byte layout as
        /// Dilate but taking the minimum of each byte. The border rows and columns keep their
        /// values. Results are written into the buffer being read, so the upper three neighbours
        /// and the left neighbour have already been eroded when they are read.
        /// </summary>
        private static unsafe void Erode(ExclusiveNativeBuffer aInBuffer)
        {
            // Same addressing as Dilate: MemoryPtr is row 0 and Width is the ints per row.
            IntPtr InMem = aInBuffer.MemoryPtr;
            int InStride = aInBuffer.Width;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            int* InPixels = (int*)InMem.ToPointer();
            // Only interior pixels are visited; with fewer than three rows or columns in use,
            // nothing changes.
            for (int i = 1; i < RowsInUse - 1; i++)
            {
                for (int j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Central pixels */
                    int center9Blue = InPixels[i * InStride + j] & 0xFF;
                    // The bytes are split as in Dilate: blue in bits 0-7, green in 8-15 and red in
                    // 16-23, with bits 24-31 ignored.
                    int center9Green = (InPixels[i * InStride + j] >> 8) & 0xFF;
                    int center9Red = (InPixels[i * InStride + j] >> 16) & 0xFF;
                    /* First row of the kernel */
                    int block00Blue = InPixels[(i - 1) * InStride + j - 1] & 0xFF;
                    int block00Green = (InPixels[(i - 1) * InStride + j - 1] >> 8) & 0xFF;
                    int block00Red = (InPixels[(i - 1) * InStride + j - 1] >> 16) & 0xFF;
                    int block01Blue = InPixels[(i - 1) * InStride + j] & 0xFF;
                    int block01Green = (InPixels[(i - 1) * InStride + j] >> 8) & 0xFF;
                    int block01Red = (InPixels[(i - 1) * InStride + j] >> 16) & 0xFF;
                    int block02Blue = InPixels[(i - 1) * InStride + j + 1] & 0xFF;
                    int block02Green = (InPixels[(i - 1) * InStride + j + 1] >> 8) & 0xFF;
                    int block02Red = (InPixels[(i - 1) * InStride + j + 1] >> 16) & 0xFF;
                    /* Second row of the kernel */
                    int block10Blue = InPixels[i * InStride + j - 1] & 0xFF;
                    int block10Green = (InPixels[i * InStride + j - 1] >> 8) & 0xFF;
                    int block10Red = (InPixels[i * InStride + j - 1] >> 16) & 0xFF;
                    int block12Blue = InPixels[i * InStride + j + 1] & 0xFF;
                    int block12Green = (InPixels[i * InStride + j + 1] >> 8) & 0xFF;
                    int block12Red = (InPixels[i * InStride + j + 1] >> 16) & 0xFF;
                    /* Third row of the kernel */
                    int block20Blue = InPixels[(i + 1) * InStride + j - 1] & 0xFF;
                    int block20Green = (InPixels[(i + 1) * InStride + j - 1] >> 8) & 0xFF;
                    int block20Red = (InPixels[(i + 1) * InStride + j - 1] >> 16) & 0xFF;
                    int block21Blue = InPixels[(i + 1) * InStride + j] & 0xFF;
                    int block21Green = (InPixels[(i + 1) * InStride + j] >> 8) & 0xFF;
                    int block21Red = (InPixels[(i + 1) * InStride + j] >> 16) & 0xFF;
                    int block22Blue = InPixels[(i + 1) * InStride + j + 1] & 0xFF;
                    int block22Green = (InPixels[(i + 1) * InStride + j + 1] >> 8) & 0xFF;
                    int block22Red = (InPixels[(i + 1) * InStride + j + 1] >> 16) & 0xFF;
                    /* Calculating erosion */
                    int outRed = Min(Min(Min(block00Red, block01Red), Min(block02Red, block10Red)),
                                   Min(Min(block12Red, block20Red), Min(block21Red, block22Red)));
                    // Including the centre means a channel can only stay the same or fall. For
                    // example, a red centre of 200 among neighbours of 180 and above becomes 180.
                    outRed = Min(outRed, center9Red);
                    int outGreen = Min(Min(Min(block00Green, block01Green), Min(block02Green, block10Green)),
                                   Min(Min(block12Green, block20Green), Min(block21Green, block22Green)));
                    outGreen = Min(outGreen, center9Green);
                    int outBlue = Min(Min(Min(block00Blue, block01Blue), Min(block02Blue, block10Blue)),
                                   Min(Min(block12Blue, block20Blue), Min(block21Blue, block22Blue)));
                    outBlue = Min(outBlue, center9Blue);
                    // The repacked pixel always has a zero top byte, and no channel can carry into
                    // the next.
                    int outColor = (outRed << 16) + (outGreen << 8) + outBlue;
                    // This in-place write is what the next pixel to the right and the next row
                    // read as a neighbour.
                    InPixels[i * InStride + j] = outColor;
                }
            }
        }

        /// <summary>
        /// Applies ErodeRawChannel aTimes times, using the same buffer alternation as
        /// DilateRawChannelLoop. The last pass always writes aOutBuffer, and aInBuffer is only
        /// read.
        /// </summary>
        private static void ErodeRawChannelLoop(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer, ExclusiveNativeBuffer aTmpLoopBuffer, int aTimes)
        {
            // Counts below 1 throw before any work is done.
            if (aTimes < 1)
            {
                throw new ArgumentOutOfRangeException("aTimes", "Parameter aTimes must have a value of 1 or bigger");
            }
            else if (aTimes == 1)
            {
                ErodeRawChannel(aInBuffer, aOutBuffer);
            }
            else
            {
                // An even count sends the first pass to aTmpLoopBuffer, an odd count to
                // aOutBuffer. With aTimes = 4 the passes run In to Tmp, Tmp to Out, Out to Tmp and
                // Tmp to Out.
                bool temp = (aTimes % 2) == 0;
                //Writing to aTmpLoopBuffer if it has an Even number of loops or to aOutBuffer if it has an Odd number of loops
                if (temp)
                {
                    ErodeRawChannel(aInBuffer, aTmpLoopBuffer);
                }
                else
                {
                    ErodeRawChannel(aInBuffer, aOutBuffer);
                }
                // temp now tells which buffer the latest pass wrote: true for aOutBuffer, false
                // for aTmpLoopBuffer.
                temp = !temp;
                //Writing from aTmpLoopBuffer to aOutBuffer and viceversa as needed for a Number of aTimes
                for (int i = 2; i <= aTimes; i++)
                {
                    if (!temp)
                    {
                        ErodeRawChannel(aTmpLoopBuffer, aOutBuffer);
                    }
                    else
                    {
                        ErodeRawChannel(aOutBuffer, aTmpLoopBuffer);
                    }
                    temp = !temp;
                }
            }
        }

        /// <summary>
        /// Erodes the R, G and B planes of the tuple separately, each as a whole-int plane. Both
        /// tuples are checked for null first, and the planes run in R, G, B order.
        /// </summary>
        public static void ErodeRawRGBChannels(ExclusiveNativeBufferRGBTuple aInBuffer, ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            if (aInBuffer == null)
            {
                throw new ArgumentNullException("aInBuffer");
            }
            else if (aOutBuffer == null)
            {
                throw new ArgumentNullException("aOutBuffer");
            }
            else
            {
                ErodeRawChannel(aInBuffer.R, aOutBuffer.R);
                ErodeRawChannel(aInBuffer.G, aOutBuffer.G);
                ErodeRawChannel(aInBuffer.B, aOutBuffer.B);
            }
        }

        /// <summary>
        /// Erodes a single plane. Each output value is the smallest whole int among the neighbours
        /// inside the area in use: nine inside, six on an edge and four at a corner. The input is
        /// only read, so every window sees original values. The input must therefore not be the
        /// output.
        /// </summary>
        private static unsafe void ErodeRawChannel(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            IntPtr InMem = aInBuffer.MemoryPtr;
            IntPtr OutMem = aOutBuffer.MemoryPtr;
            int InStride = aInBuffer.Width;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            int* InPixels = (int*)InMem.ToPointer();
            int* OutPixels = (int*)OutMem.ToPointer();
            // i is declared here because the bottom-edge and lower-corner code reuse the value it
            // has after the loops: RowsInUse - 1.
            int i;
            int j;
            for (i = 1; i < RowsInUse - 1; i++)
            {
                for (j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Central pixels */
                    int center9 = InPixels[i * InStride + j];
                    /* First row of the kernel */
                    int block00 = InPixels[(i - 1) * InStride + j - 1];
                    int block01 = InPixels[(i - 1) * InStride + j];
                    int block02 = InPixels[(i - 1) * InStride + j + 1];
                    /* Second row of the kernel */
                    int block10 = InPixels[i * InStride + j - 1];
                    int block12 = InPixels[i * InStride + j + 1];
                    /* Third row of the kernel */
                    int block20 = InPixels[(i + 1) * InStride + j - 1];
                    int block21 = InPixels[(i + 1) * InStride + j];
                    int block22 = InPixels[(i + 1) * InStride + j + 1];/* Calculating erosion */
                    int outValue = Min(Min(Min(block00, block01), Min(block02, block10)),
                                   Min(Min(block12, block20), Min(block21, block22)));
                    // Nine values are compared, so the output never exceeds the input value at the
                    // same pixel.
                    outValue = Min(outValue, center9);
                    // Output is indexed with the input's Width, so both buffers need the same
                    // stride.
                    OutPixels[i * InStride + j] = outValue;
                }
            }

            /* upper line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Top edge: rows 0 and 1 around column j. block01 is the centre and block11 is
                // below it.
                int block00 = InPixels[j - 1];
                int block01 = InPixels[j];
                int block02 = InPixels[j + 1];
                int block10 = InPixels[InStride + j - 1];
                int block11 = InPixels[InStride + j];
                int block12 = InPixels[InStride + j + 1];/* Calculating erosion */
                int outValue = Min(Min(Min(block00, block01), Min(block02, block10)),
                                   Min(Min(block12, block11), block11));
                OutPixels[j] = outValue;
            }
            /* Bottom line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // i is RowsInUse - 1 from the interior loop. The six values are the centre, its
                // left and right neighbours (block10 and block11) and the three above.
                int center9 = InPixels[i * InStride + j];
                int block00 = InPixels[(i - 1) * InStride + j - 1];
                int block01 = InPixels[(i - 1) * InStride + j];
                int block02 = InPixels[(i - 1) * InStride + j + 1];
                int block10 = InPixels[i * InStride + j - 1];
                int block11 = InPixels[i * InStride + j + 1];/* Calculating erosion */
                int outValue = Min(Min(Min(center9, block00), Min(block01, block02)),
                                   Min(block10, block11));
                OutPixels[i * InStride + j] = outValue;
            }
            /* Left column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Left edge: rows i - 1 to i + 1 in columns 0 and 1. The loop leaves i at
                // RowsInUse - 1 again.
                int center9 = InPixels[InStride * i];
                int block00 = InPixels[InStride * (i - 1)];
                int block01 = InPixels[InStride * (i - 1) + 1];
                int block10 = InPixels[InStride * (i)+1];
                int block20 = InPixels[InStride * (i + 1)];
                int block21 = InPixels[InStride * (i + 1) + 1];/* Calculating erosion */
                int outValue = Min(Min(Min(center9, block00), Min(block01, block10)),
                                   Min(block20, block21));
                OutPixels[InStride * i] = outValue;
            }
            /* Right column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Right edge: the last column in use and the one to its left. Columns from
                // ColumnsInUse up to Width are untouched.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                int block20 = InPixels[(i + 1) * InStride + ColumnsInUse - 2];
                int block21 = InPixels[(i + 1) * InStride + ColumnsInUse - 1];/* Calculating erosion */
                int outValue = Min(Min(Min(center9, block00), Min(block01, block10)),
                                   Min(block20, block21));
                // After this loop, i again marks the last row for the lower corners.
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            /* Upper left corner pixel */
            {
                // Upper left corner: the 2x2 block at the origin. The duplicated arguments do not
                // change a minimum.
                int block00 = InPixels[0];
                int block01 = InPixels[1];
                int block10 = InPixels[InStride];
                int block11 = InPixels[InStride + 1];/* Calculating erosion */
                int outValue = Min(Min(Min(block00, block01), Min(block11, block10)),
                                   Min(Min(block11, block10), block11));
                OutPixels[0] = outValue;
            }
            /* Lower left corner pixel */
            {
                // Lower left corner: last row and the row above, columns 0 and 1.
                int center9 = InPixels[i * InStride];
                int block00 = InPixels[(i - 1) * InStride];
                int block01 = InPixels[(i - 1) * InStride + 1];
                int block10 = InPixels[i * InStride + 1];/* Calculating erosion */
                int outValue = Min(Min(center9, block00), Min(block01, block10));
                OutPixels[i * InStride] = outValue;
            }
            /* Upper right corner pixel */
            {
                // Upper right corner: the two rightmost columns in use of rows 0 and 1. It needs
                // at least two columns and two rows in use.
                int block00 = InPixels[ColumnsInUse - 2];
                int block01 = InPixels[ColumnsInUse - 1];
                int block10 = InPixels[InStride + ColumnsInUse - 2];
                int block11 = InPixels[InStride + ColumnsInUse - 1];/* Calculating erosion */
                int outValue = Min(Min(block00, block01), Min(block10, block11));
                OutPixels[ColumnsInUse - 1] = outValue;
            }/* lower right corner pixel */
            {
                // Lower right corner, using i as the last row index.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];/* Calculating erosion */
                int outValue = Min(Min(center9, block00), Min(block01, block10));
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            // The output takes on the input's rows and columns in use.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
        }

        /// <summary>
        /// Returns a new buffer from CloneEmpty filled with the eroded input; the caller gets the
        /// new buffer and the input is unchanged.
        /// </summary>
        private static ExclusiveNativeBuffer ErodeRawChannel(ExclusiveNativeBuffer aInBuffer)
        {
            ExclusiveNativeBuffer OutBuffer = aInBuffer.CloneEmpty();
            ErodeRawChannel(aInBuffer, OutBuffer);
            return OutBuffer;
        }
        #endregion
        #endregion

        #region Averaging
        /// <summary>
        /// Box-averages the R, G and B planes separately with the single-plane kernel after
        /// checking both tuples for null. Each plane gets the size in use of its input plane.
        /// </summary>
        public static void AverageRawChannel(ExclusiveNativeBufferRGBTuple aInBuffer, ExclusiveNativeBufferRGBTuple aOutBuffer)
        {
            if (aInBuffer == null)
            {
                throw new ArgumentNullException("aInBuffer");
            }
            else if (aOutBuffer == null)
            {
                throw new ArgumentNullException("aOutBuffer");
            }
            else
            {
                AverageRawChannel(aInBuffer.R, aOutBuffer.R);
                AverageRawChannel(aInBuffer.G, aOutBuffer.G);
                AverageRawChannel(aInBuffer.B, aOutBuffer.B);
            }
        }

        /// <summary>
        /// The colour planes of the gray/colour tuples the coarse inspection keeps its grid-cell
        /// sums in: the same per-plane kernels; the output takes on the input's size in use.
        /// </summary>
        public static void AverageRawChannel(ExclusiveNativeBufferGrRGBTuple aInBuffer, ExclusiveNativeBufferGrRGBTuple aOutBuffer)
        {
            AverageRawChannel(aInBuffer.R, aOutBuffer.R);
            AverageRawChannel(aInBuffer.G, aOutBuffer.G);
            AverageRawChannel(aInBuffer.B, aOutBuffer.B);
            // The tuple-level sizes are copied after the planes have been filtered. They come from
            // the input tuple, not from the planes.
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
        }

        /// <summary>
        /// Erodes only the R, G and B planes of this tuple type; any other plane it holds is left
        /// as it is. There is no null check, so a null tuple raises a NullReferenceException at the
        /// first plane access. The tuple sizes are then copied from the input tuple.
        /// </summary>
        public static void ErodeRawRGBChannels(ExclusiveNativeBufferGrRGBTuple aInBuffer, ExclusiveNativeBufferGrRGBTuple aOutBuffer)
        {
            ErodeRawChannel(aInBuffer.R, aOutBuffer.R);
            ErodeRawChannel(aInBuffer.G, aOutBuffer.G);
            ErodeRawChannel(aInBuffer.B, aOutBuffer.B);
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
        }

        /// <summary>
        /// Dilates only the R, G and B planes, then copies the input tuple's columns and rows in
        /// use to the output tuple. As with the erosion overload, neither tuple is checked for
        /// null.
        /// </summary>
        public static void DilateRawRGBChannels(ExclusiveNativeBufferGrRGBTuple aInBuffer, ExclusiveNativeBufferGrRGBTuple aOutBuffer)
        {
            DilateRawChannel(aInBuffer.R, aOutBuffer.R);
            DilateRawChannel(aInBuffer.G, aOutBuffer.G);
            DilateRawChannel(aInBuffer.B, aOutBuffer.B);
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
        }

        /// <summary>
        /// Box-filters a single plane. Each output is the integer sum of the neighbours that exist,
        /// divided by their count: 9 inside, 6 on an edge, 4 at a corner. Values are summed as
        /// whole ints without splitting bytes; packed colour pixels go through AverageRawImage
        /// instead.
        /// </summary>
        private static unsafe void AverageRawChannel(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            IntPtr InMem = aInBuffer.MemoryPtr;
            IntPtr OutMem = aOutBuffer.MemoryPtr;
            int InStride = aInBuffer.Width;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            int* InPixels = (int*)InMem.ToPointer();
            int* OutPixels = (int*)OutMem.ToPointer();
            int i;
            int j;
            // Interior rows; the loop leaves i at RowsInUse - 1 for the bottom edge and the lower
            // corners.
            for (i = 1; i < RowsInUse - 1; i++)
            {
                for (j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Central pixels */
                    int center9 = InPixels[i * InStride + j];
                    /* First row of the kernel */
                    int block00 = InPixels[(i - 1) * InStride + j - 1];
                    int block01 = InPixels[(i - 1) * InStride + j];
                    int block02 = InPixels[(i - 1) * InStride + j + 1];
                    /* Second row of the kernel */
                    int block10 = InPixels[i * InStride + j - 1];
                    int block12 = InPixels[i * InStride + j + 1];
                    /* Third row of the kernel */
                    int block20 = InPixels[(i + 1) * InStride + j - 1];
                    int block21 = InPixels[(i + 1) * InStride + j];
                    int block22 = InPixels[(i + 1) * InStride + j + 1];
                    /* Calculating average */
                    int outValue = (center9 + block00 + block01 + block02
                           + block10 + block12 + block20 + block22 + block21);
                    // Integer division truncates toward zero. Eight 10s and one 11 sum to 91 and
                    // give 10. The sum is formed in an int, so plane values from 0 to 255 total at
                    // most 2295.
                    outValue /= 9;
                    OutPixels[i * InStride + j] = outValue;
                }
            }

            /* upper line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Top edge: the centre, its left and right neighbours and the three pixels below,
                // six values divided by 6. For example, 6, 6, 6, 6, 6, 7 sums to 37 and gives 6.
                int center9 = InPixels[j];
                int block00 = InPixels[j - 1];
                int block02 = InPixels[j + 1];
                int block10 = InPixels[InStride + j - 1];
                int block11 = InPixels[InStride + j];
                int block12 = InPixels[InStride + j + 1];
                /* Calculating average */
                int outValue = (center9 + block00 + block02
                       + block10 + block12 + block11);
                outValue /= 6;
                OutPixels[j] = outValue;
            }
            /* Bottom line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Bottom edge, using i = RowsInUse - 1 left by the interior loop. The six values
                // are the centre, its two row neighbours and the three above.
                int center9 = InPixels[i * InStride + j];
                int block00 = InPixels[(i - 1) * InStride + j - 1];
                int block01 = InPixels[(i - 1) * InStride + j];
                int block02 = InPixels[(i - 1) * InStride + j + 1];
                int block10 = InPixels[i * InStride + j - 1];
                int block11 = InPixels[i * InStride + j + 1];
                /* Calculating average */
                int outValue = (center9 + block00 + block01 + block02
                       + block10 + block11 );
                outValue /= 6;
                OutPixels[i * InStride + j] = outValue;
            }
            /* Left column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Left edge: columns 0 and 1 of rows i - 1 to i + 1. The loop resets i and leaves
                // it at RowsInUse - 1.
                int center9 = InPixels[InStride * i];
                int block00 = InPixels[InStride * (i - 1)];
                int block01 = InPixels[InStride * (i - 1) + 1];
                int block10 = InPixels[InStride * (i)+1];
                int block20 = InPixels[InStride * (i + 1)];
                int block21 = InPixels[InStride * (i + 1) + 1];
                /* Calculating average */
                int outValue = (center9 + block00 + block01 + block10
                       + block20 + block21 );
                outValue /= 6;
                OutPixels[InStride * i] = outValue;
            }
            /* Right column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Right edge: the last column in use and its left neighbour across three rows,
                // divided by 6.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                int block20 = InPixels[(i + 1) * InStride + ColumnsInUse - 2];
                int block21 = InPixels[(i + 1) * InStride + ColumnsInUse - 1];
                /* Calculating average */
                int outValue = (center9 + block00 + block01 + block10
                       + block20 + block21);
                outValue /= 6;
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            /* Upper left corner pixel */
            {
                // Corners average their 2x2 block. For example, 1, 2, 2 and 2 sum to 7, and 7 / 4
                // gives 1.
                int center9 = InPixels[0];
                int block01 = InPixels[1];
                int block10 = InPixels[InStride];
                int block11 = InPixels[InStride + 1];
                /* Calculating average */
                int outValue = (center9 + block01
                       + block10 + block11 );
                outValue /= 4;
                OutPixels[0] = outValue;
            }
            /* Lower left corner pixel */
            {
                // Lower left corner: i is the last row, as left by the right-edge loop's
                // predecessor and restored by each edge loop.
                int center9 = InPixels[i * InStride];
                int block00 = InPixels[(i - 1) * InStride];
                int block01 = InPixels[(i - 1) * InStride + 1];
                int block10 = InPixels[i * InStride + 1];
                /* Calculating average */
                int outValue = (center9 + block00 + block01
                       + block10 );
                outValue /= 4;
                OutPixels[i * InStride] = outValue;
            }
            /* Upper right corner pixel */
            {
                // Upper right corner: the two rightmost columns in use of rows 0 and 1. It needs
                // at least two of each.
                int center9 = InPixels[ColumnsInUse - 1];
                int block00 = InPixels[ColumnsInUse - 2];
                int block10 = InPixels[InStride + ColumnsInUse - 2];
                int block11 = InPixels[InStride + ColumnsInUse - 1];
                /* Calculating average */
                int outValue = (center9 + block00
                       + block10 + block11);
                outValue /= 4;
                OutPixels[ColumnsInUse - 1] = outValue;
            } /* lower right corner pixel */
            {
                // Lower right corner: last row and the row above it, at the two rightmost columns
                // in use.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                /* Calculating average */
                int outValue = (center9 + block00 + block01 + block10);
                outValue /= 4;
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            // The output takes on the input's size in use.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
        }

        /// <summary>
        /// Averages nine packed 0x00RRGGBB pixels channel by channel. outcome sums blue, outcome2
        /// green and outcome3 red; each sum is at most 9 * 255 = 2295, so channels never mix. Each
        /// sum is divided by 9 with truncation and moved back into place. Bits 24-31 of the inputs
        /// are ignored and are zero in the result. Example: blues of eight 100s and one 109 sum to
        /// 909, and 909 / 9 gives 101.
        /// </summary>
        private static int SeparatedAverage9(int val1, int val2, int val3,
            int val4, int val5, int val6, int val7, int val8, int val9)
        {
            int outcome = 0;
            int outcome2 = 0;
            int outcome3 = 0;
            outcome += val1 & 0xFF;
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += val2 & 0xFF;
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += val3 & 0xFF;
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += val4 & 0xFF;
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            outcome += val5 & 0xFF;
            outcome2 += (val5 >> 8) & 0xFF;
            outcome3 += (val5 >> 16) & 0xFF;
            outcome += val6 & 0xFF;
            outcome2 += (val6 >> 8) & 0xFF;
            outcome3 += (val6 >> 16) & 0xFF;
            outcome += val7 & 0xFF;
            outcome2 += (val7 >> 8) & 0xFF;
            outcome3 += (val7 >> 16) & 0xFF;
            outcome += val8 & 0xFF;
            outcome2 += (val8 >> 8) & 0xFF;
            outcome3 += (val8 >> 16) & 0xFF;
            outcome += val9 & 0xFF;
            outcome2 += (val9 >> 8) & 0xFF;
            outcome3 += (val9 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            outcome /= 9;
            outcome2 /= 9;
            outcome3 /= 9;
            return (outcome & 0xFF) + ((outcome2 << 8) & 0xFF00) + ((outcome3 << 16) & 0xFF0000);
        }

        /// <summary>
        /// Uint form of SeparatedAverage9 for pixels read through uint pointers. It splits the same
        /// three bytes and returns the same truncated byte-wise averages with a zero top byte. The
        /// blue sum is kept in an int and is at most 2295 before the cast.
        /// </summary>
        private static uint SeparatedAverage9u(uint val1, uint val2, uint val3,
            uint val4, uint val5, uint val6, uint val7, uint val8, uint val9)
        {
            int outcome = 0;
            uint outcome2 = 0;
            uint outcome3 = 0;
            outcome += (int)(val1 & 0xFF);
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += (int)(val2 & 0xFF);
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += (int)(val3 & 0xFF);
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += (int)(val4 & 0xFF);
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            outcome += (int)(val5 & 0xFF);
            outcome2 += (val5 >> 8) & 0xFF;
            outcome3 += (val5 >> 16) & 0xFF;
            outcome += (int)(val6 & 0xFF);
            outcome2 += (val6 >> 8) & 0xFF;
            outcome3 += (val6 >> 16) & 0xFF;
            outcome += (int)(val7 & 0xFF);
            outcome2 += (val7 >> 8) & 0xFF;
            outcome3 += (val7 >> 16) & 0xFF;
            outcome += (int)(val8 & 0xFF);
            outcome2 += (val8 >> 8) & 0xFF;
            outcome3 += (val8 >> 16) & 0xFF;
            outcome += (int)(val9 & 0xFF);
            outcome2 += (val9 >> 8) & 0xFF;
            outcome3 += (val9 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            uint outcomeu = (uint)outcome / 9;
            outcome2 /= 9;
            outcome3 /= 9;
            return (outcomeu & 0xFF) + ((outcome2 << 8) & 0xFF00) + ((outcome3 << 16) & 0xFF0000);
        }

        /// <summary>
        /// Six-pixel version of the channel-wise average, used for edge windows. For example,
        /// greens of 10, 20, 30, 40, 50 and 60 sum to 210 and give 35. A channel can never exceed 6
        /// * 255 = 1530 before division.
        /// </summary>
        private static int SeparatedAverage6(int val1, int val2, int val3,
            int val4, int val5, int val6)
        {
            int outcome = 0;
            int outcome2 = 0;
            int outcome3 = 0;
            outcome += val1 & 0xFF;
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += val2 & 0xFF;
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += val3 & 0xFF;
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += val4 & 0xFF;
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            outcome += val5 & 0xFF;
            outcome2 += (val5 >> 8) & 0xFF;
            outcome3 += (val5 >> 16) & 0xFF;
            outcome += val6 & 0xFF;
            outcome2 += (val6 >> 8) & 0xFF;
            outcome3 += (val6 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            outcome /= 6;
            outcome2 /= 6;
            outcome3 /= 6;
            return (outcome & 0xFF) + ((outcome2 << 8) & 0xFF00) + ((outcome3 << 16) & 0xFF0000);
        }

        /// <summary>
        /// Uint six-pixel average for snapshot edge pixels. It gives the same per-byte results as
        /// SeparatedAverage6.
        /// </summary>
        private static uint SeparatedAverage6u(uint val1, uint val2, uint val3,
            uint val4, uint val5, uint val6)
        {
            int outcome = 0;
            uint outcome2 = 0;
            uint outcome3 = 0;
            outcome += (int)(val1 & 0xFF);
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += (int)(val2 & 0xFF);
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += (int)(val3 & 0xFF);
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += (int)(val4 & 0xFF);
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            outcome += (int)(val5 & 0xFF);
            outcome2 += (val5 >> 8) & 0xFF;
            outcome3 += (val5 >> 16) & 0xFF;
            outcome += (int)(val6 & 0xFF);
            outcome2 += (val6 >> 8) & 0xFF;
            outcome3 += (val6 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            uint outcomeu = (uint)outcome / 6;
            outcome2 /= 6;
            outcome3 /= 6;
            return (outcomeu & 0xFF) + ((outcome2 << 8) & 0xFF00) + ((outcome3 << 16) & 0xFF0000);
        }

        /// <summary>
        /// Four-pixel channel-wise average for corner windows. For example, reds of 3, 4, 4 and 4
        /// sum to 15 and give 3 after truncation.
        /// </summary>
        private static int SeparatedAverage4(int val1, int val2, int val3,
            int val4)
        {
            int outcome = 0;
            int outcome2 = 0;
            int outcome3 = 0;
            outcome += val1 & 0xFF;
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += val2 & 0xFF;
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += val3 & 0xFF;
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += val4 & 0xFF;
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            outcome /= 4;
            outcome2 /= 4;
            outcome3 /= 4;
            return (outcome & 0xFF) + ((outcome2 << 8) & 0xFF00) + ((outcome3 << 16) & 0xFF0000);
        }

        /// <summary>
        /// Uint four-pixel average for snapshot corners, with the same byte-wise truncation and a
        /// zero top byte.
        /// </summary>
        private static uint SeparatedAverage4u(uint val1, uint val2, uint val3,
            uint val4)
        {
            int outcome = 0;
            uint outcome2 = 0;
            uint outcome3 = 0;
            outcome += (int)(val1 & 0xFF);
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += (int)(val2 & 0xFF);
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += (int)(val3 & 0xFF);
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += (int)(val4 & 0xFF);
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            uint outcomeu = (uint)outcome / 4;
            outcome2 /= 4;
            outcome3 /= 4;
            return (outcomeu & 0xFF) + ((outcome2 << 8) & 0xFF00) + ((outcome3 << 16) & 0xFF0000);
        }

        /// <summary>
        /// Averages nine pixels channel by channel like SeparatedAverage9, but on repacking masks
        /// each channel with 0xF8. That clears its three lowest bits, so every stored channel is a
        /// multiple of 8. A blue average of 203 (0xCB) is stored as 200 (0xC8), and any average
        /// below 8 becomes 0.
        /// </summary>
        private static int SeparatedAverage9AndNot8(int val1, int val2, int val3,
            int val4, int val5, int val6, int val7, int val8, int val9)
        {
            int outcome = 0;
            int outcome2 = 0;
            int outcome3 = 0;
            outcome += val1 & 0xFF;
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += val2 & 0xFF;
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += val3 & 0xFF;
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += val4 & 0xFF;
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            outcome += val5 & 0xFF;
            outcome2 += (val5 >> 8) & 0xFF;
            outcome3 += (val5 >> 16) & 0xFF;
            outcome += val6 & 0xFF;
            outcome2 += (val6 >> 8) & 0xFF;
            outcome3 += (val6 >> 16) & 0xFF;
            outcome += val7 & 0xFF;
            outcome2 += (val7 >> 8) & 0xFF;
            outcome3 += (val7 >> 16) & 0xFF;
            outcome += val8 & 0xFF;
            outcome2 += (val8 >> 8) & 0xFF;
            outcome3 += (val8 >> 16) & 0xFF;
            outcome += val9 & 0xFF;
            outcome2 += (val9 >> 8) & 0xFF;
            outcome3 += (val9 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            outcome /= 9;
            outcome2 /= 9;
            outcome3 /= 9;
            // The 0xF800 and 0xF80000 masks apply the same three-bit clearing to green and red
            // after they are shifted into place.
            return (outcome & 0xF8) + ((outcome2 << 8) & 0xF800) + ((outcome3 << 16) & 0xF80000);
        }

        /// <summary>
        /// Six-pixel average with each channel rounded down to a multiple of 8. For example, a
        /// green average of 35 is stored as 32.
        /// </summary>
        private static int SeparatedAverage6AndNot8(int val1, int val2, int val3,
            int val4, int val5, int val6)
        {
            int outcome = 0;
            int outcome2 = 0;
            int outcome3 = 0;
            outcome += val1 & 0xFF;
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += val2 & 0xFF;
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += val3 & 0xFF;
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += val4 & 0xFF;
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            outcome += val5 & 0xFF;
            outcome2 += (val5 >> 8) & 0xFF;
            outcome3 += (val5 >> 16) & 0xFF;
            outcome += val6 & 0xFF;
            outcome2 += (val6 >> 8) & 0xFF;
            outcome3 += (val6 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            outcome /= 6;
            outcome2 /= 6;
            outcome3 /= 6;
            return (outcome & 0xF8) + ((outcome2 << 8) & 0xF800) + ((outcome3 << 16) & 0xF80000);
        }

        /// <summary>
        /// Four-pixel average with channels rounded down to a multiple of 8. For example, a red
        /// average of 15 is stored as 8.
        /// </summary>
        private static int SeparatedAverage4AndNot8(int val1, int val2, int val3,
            int val4)
        {
            int outcome = 0;
            int outcome2 = 0;
            int outcome3 = 0;
            outcome += val1 & 0xFF;
            outcome2 += (val1 >> 8) & 0xFF;
            outcome3 += (val1 >> 16) & 0xFF;
            outcome += val2 & 0xFF;
            outcome2 += (val2 >> 8) & 0xFF;
            outcome3 += (val2 >> 16) & 0xFF;
            outcome += val3 & 0xFF;
            outcome2 += (val3 >> 8) & 0xFF;
            outcome3 += (val3 >> 16) & 0xFF;
            outcome += val4 & 0xFF;
            outcome2 += (val4 >> 8) & 0xFF;
            outcome3 += (val4 >> 16) & 0xFF;
            //Reusing outcome to calculate the average
            outcome /= 4;
            outcome2 /= 4;
            outcome3 /= 4;
            return (outcome & 0xF8) + ((outcome2 << 8) & 0xF800) + ((outcome3 << 16) & 0xF80000);
        }

        /// <summary>
        /// Box-filters packed colour pixels like AverageRawImage, with every channel then rounded
        /// down to a multiple of 8 by the AndNot8 helpers. The window shape is the same: nine
        /// values inside, six on an edge and four at a corner. The order of arguments in the helper
        /// calls does not matter, because the helpers only add them.
        /// </summary>
        private static unsafe void AverageRawAndNot8Image(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            IntPtr InMem = aInBuffer.MemoryPtr;
            IntPtr OutMem = aOutBuffer.MemoryPtr;
            int InStride = aInBuffer.Width;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            // RowFlag is set to the current row for each interior row and supplies the row index
            // of the upper-left neighbour.
            int RowFlag = 0;
            int* InPixels = (int*)InMem.ToPointer();
            int* OutPixels = (int*)OutMem.ToPointer();
            int i;
            int j;
            // The interior loop leaves i at RowsInUse - 1, which the bottom edge and lower corners
            // use as the last row.
            for (i = 1; i < RowsInUse - 1; i++)
            {
                RowFlag = (i);
                int outValue;
                for (j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Central pixels */
                    int center9 = InPixels[i * InStride + j];
                    /* First row of the kernel */
                    int block00 = InPixels[(RowFlag-1) * InStride + j - 1];
                    int block01 = InPixels[(i - 1) * InStride + j];
                    int block02 = InPixels[(i - 1) * InStride + j + 1];
                    /* Second row of the kernel */
                    int block10 = InPixels[i * InStride + j - 1];
                    int block12 = InPixels[i * InStride + j + 1];
                    /* Third row of the kernel */
                    int block20 = InPixels[(i + 1) * InStride + j - 1];
                    int block21 = InPixels[(i + 1) * InStride + j];
                    int block22 = InPixels[(i + 1) * InStride + j + 1];
                    /* Calculating average */
                    outValue = SeparatedAverage9AndNot8(center9, block00, block01, block02,
                          block10, block12, block20, block22, block21);
                    // Results go only to aOutBuffer, indexed with the input's Width, so each
                    // window reads unmodified input.
                    OutPixels[i * InStride + j] = outValue;
                }
            }
            /* upper line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Top edge: row 0 and row 1 around column j, averaged over six with channels
                // quantised.
                int center9 = InPixels[j];
                int block00 = InPixels[j - 1];
                int block02 = InPixels[j + 1];
                int block10 = InPixels[InStride + j - 1];
                int block11 = InPixels[InStride + j];
                int block12 = InPixels[InStride + j + 1];
                /* Calculating average */
                int outValue = SeparatedAverage6AndNot8(center9, block00, block02,
                       block10, block12, block11);
                OutPixels[j] = outValue;
            }
            /* Bottom line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Bottom edge at i = RowsInUse - 1: the centre, its row neighbours and the three
                // pixels above.
                int center9 = InPixels[i * InStride + j];
                int block00 = InPixels[(i - 1) * InStride + j - 1];
                int block01 = InPixels[(i - 1) * InStride + j];
                int block02 = InPixels[(i - 1) * InStride + j + 1];
                int block10 = InPixels[i * InStride + j - 1];
                int block11 = InPixels[i * InStride + j + 1];
                /* Calculating average */
                int outValue = SeparatedAverage6AndNot8(center9, block00, block01, block02,
                       block10, block11);
                OutPixels[i * InStride + j] = outValue;
            }
            /* Left column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Left edge: columns 0 and 1 of rows i - 1 to i + 1. The loop restores i to the
                // last row on exit.
                int center9 = InPixels[InStride * i];
                int block00 = InPixels[InStride * (i - 1)];
                int block01 = InPixels[InStride * (i - 1) + 1];
                int block10 = InPixels[InStride * (i)+1];
                int block20 = InPixels[InStride * (i + 1)];
                int block21 = InPixels[InStride * (i + 1) + 1];
                /* Calculating average */
                int outValue = SeparatedAverage6AndNot8(center9, block00, block01, block10,
                      block20, block21);
                OutPixels[InStride * i] = outValue;
            }
            /* Right column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Right edge: the last two columns in use across three rows.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                int block20 = InPixels[(i + 1) * InStride + ColumnsInUse - 2];
                int block21 = InPixels[(i + 1) * InStride + ColumnsInUse - 1];
                /* Calculating average */
                int outValue = SeparatedAverage6AndNot8(center9, block00, block01, block10,
                      block20, block21);
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            /* Upper left corner pixel */
            {
                // Upper left corner: the 2x2 block at the origin averaged over four.
                int center9 = InPixels[0];
                int block01 = InPixels[1];
                int block10 = InPixels[InStride];
                int block11 = InPixels[InStride + 1];
                /* Calculating average */
                int outValue = SeparatedAverage4AndNot8(center9, block01, block10, block11);
                OutPixels[0] = outValue;
            }
            /* Lower left corner pixel */
            {
                // Lower left corner, using i as the last row.
                int center9 = InPixels[i * InStride];
                int block00 = InPixels[(i - 1) * InStride];
                int block01 = InPixels[(i - 1) * InStride + 1];
                int block10 = InPixels[i * InStride + 1];
                /* Calculating average */
                int outValue = SeparatedAverage4AndNot8(center9, block00, block01, block10);
                OutPixels[i * InStride] = outValue;
            }
            /* Upper right corner pixel */
            {
                // Upper right corner: the two rightmost columns of rows 0 and 1.
                int center9 = InPixels[ColumnsInUse - 1];
                int block00 = InPixels[ColumnsInUse - 2];
                int block10 = InPixels[InStride + ColumnsInUse - 2];
                int block11 = InPixels[InStride + ColumnsInUse - 1];
                /* Calculating average */
                int outValue = SeparatedAverage4AndNot8(center9, block00, block10, block11);
                OutPixels[ColumnsInUse - 1] = outValue;
            } /* lower right corner pixel */
            {
                // Lower right corner: last row and the one above, rightmost two columns.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                /* Calculating average */
                int outValue = SeparatedAverage4AndNot8(center9, block00, block01, block10);
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            // The output takes on the input's size in use.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
        }

        /// <summary>
        /// Box-filters packed 0x00RRGGBB pixels. Each window is averaged per channel through
        /// SeparatedAverage9, 6 or 4 according to how many neighbours exist, so channels never
        /// bleed into one another. The input is only read and results go to aOutBuffer with the
        /// input's stride. The output takes on the input's size in use at the end.
        /// </summary>
        private static unsafe void AverageRawImage(ExclusiveNativeBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer)
        {
            IntPtr InMem = aInBuffer.MemoryPtr;
            IntPtr OutMem = aOutBuffer.MemoryPtr;
            int InStride = aInBuffer.Width;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            int* InPixels = (int*)InMem.ToPointer();
            int* OutPixels = (int*)OutMem.ToPointer();
            int i;
            int j;
            // The interior loop leaves i at RowsInUse - 1, which the bottom edge and lower corners
            // rely on.
            for (i = 1; i < RowsInUse - 1; i++)
            {
                int outValue;
                for (j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Central pixels */
                    int center9 = InPixels[i * InStride + j];
                    /* First row of the kernel */
                    int block00 = InPixels[(i - 1) * InStride + j - 1];
                    int block01 = InPixels[(i - 1) * InStride + j];
                    int block02 = InPixels[(i - 1) * InStride + j + 1];
                    /* Second row of the kernel */
                    int block10 = InPixels[i * InStride + j - 1];
                    int block12 = InPixels[i * InStride + j + 1];
                    /* Third row of the kernel */
                    int block20 = InPixels[(i + 1) * InStride + j - 1];
                    int block21 = InPixels[(i + 1) * InStride + j];
                    int block22 = InPixels[(i + 1) * InStride + j + 1];
                    /* Calculating average */
                    outValue = SeparatedAverage9(center9, block00, block01, block02,
                          block10, block12, block20, block22, block21);
                    // Every output pixel has a zero top byte, whatever the inputs held in bits
                    // 24-31.
                    OutPixels[i * InStride + j] = outValue;
                }
            }
            /* upper line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Top edge: six pixels from rows 0 and 1; block11 is directly below the centre.
                int center9 = InPixels[j];
                int block00 = InPixels[j - 1];
                int block02 = InPixels[j + 1];
                int block10 = InPixels[InStride + j - 1];
                int block11 = InPixels[InStride + j];
                int block12 = InPixels[InStride + j + 1];
                /* Calculating average */
                int outValue = SeparatedAverage6(center9, block00, block02,
                       block10, block12, block11);
                OutPixels[j] = outValue;
            }
            /* Bottom line */
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                // Bottom edge, with i still equal to the last row index.
                int center9 = InPixels[i * InStride + j];
                int block00 = InPixels[(i - 1) * InStride + j - 1];
                int block01 = InPixels[(i - 1) * InStride + j];
                int block02 = InPixels[(i - 1) * InStride + j + 1];
                int block10 = InPixels[i * InStride + j - 1];
                int block11 = InPixels[i * InStride + j + 1];
                /* Calculating average */
                int outValue = SeparatedAverage6(center9, block00, block01, block02,
                       block10, block11);
                OutPixels[i * InStride + j] = outValue;
            }/* Left column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Left edge over columns 0 and 1. After the loop, i is the last row once more.
                int center9 = InPixels[InStride * i];
                int block00 = InPixels[InStride * (i - 1)];
                int block01 = InPixels[InStride * (i - 1) + 1];
                int block10 = InPixels[InStride * (i)+1];
                int block20 = InPixels[InStride * (i + 1)];
                int block21 = InPixels[InStride * (i + 1) + 1];
                /* Calculating average */
                int outValue = SeparatedAverage6(center9, block00, block01, block10,
                      block20, block21);
                OutPixels[InStride * i] = outValue;
            }
            /* Right column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Right edge: columns ColumnsInUse - 2 and ColumnsInUse - 1.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                int block20 = InPixels[(i + 1) * InStride + ColumnsInUse - 2];
                int block21 = InPixels[(i + 1) * InStride + ColumnsInUse - 1];
                /* Calculating average */
                int outValue = SeparatedAverage6(center9, block00, block01, block10,
                      block20, block21);
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            /* Upper left corner pixel */
            {
                // Upper left corner: four pixels of the 2x2 block at the origin.
                int center9 = InPixels[0];
                int block01 = InPixels[1];
                int block10 = InPixels[InStride];
                int block11 = InPixels[InStride + 1];
                /* Calculating average */
                int outValue = SeparatedAverage4(center9, block01, block10, block11);
                OutPixels[0] = outValue;
            }
            /* Lower left corner pixel */
            {
                // Lower left corner on row i, the last row in use.
                int center9 = InPixels[i * InStride];
                int block00 = InPixels[(i - 1) * InStride];
                int block01 = InPixels[(i - 1) * InStride + 1];
                int block10 = InPixels[i * InStride + 1];
                /* Calculating average */
                int outValue = SeparatedAverage4(center9, block00, block01, block10);
                OutPixels[i * InStride] = outValue;
            }
            /* Upper right corner pixel */
            {
                // Upper right corner: the two rightmost columns in use of rows 0 and 1.
                int center9 = InPixels[ColumnsInUse - 1];
                int block00 = InPixels[ColumnsInUse - 2];
                int block10 = InPixels[InStride + ColumnsInUse - 2];
                int block11 = InPixels[InStride + ColumnsInUse - 1];
                /* Calculating average */
                int outValue = SeparatedAverage4(center9, block00, block10, block11);
                OutPixels[ColumnsInUse - 1] = outValue;
            } /* lower right corner pixel */
            {
                // Lower right corner: the last row and the row above, at the rightmost two
                // columns.
                int center9 = InPixels[i * InStride + ColumnsInUse - 1];
                int block00 = InPixels[(i - 1) * InStride + ColumnsInUse - 2];
                int block01 = InPixels[(i - 1) * InStride + ColumnsInUse - 1];
                int block10 = InPixels[i * InStride + ColumnsInUse - 2];
                /* Calculating average */
                int outValue = SeparatedAverage4(center9, block00, block01, block10);
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
        }

        /// <summary>
        /// Box-filters a region of a circular snapshot buffer into a plain output buffer, averaging
        /// each channel separately through the uint helpers. Each input row is found by adding the
        /// region row to TopLine, masking with CircularRowsMask, and starting aRegX pixels into
        /// that stored row. Output pixel (i, j) is written at i * InStride + j from the start of
        /// aOutBuffer, without wrapping. The output therefore needs the snapshot's row stride and
        /// room for RowsInUse rows.
        /// </summary>
        private static unsafe void AverageRawSnapshootImage(ExclusiveNativeSnapshootBuffer aInBuffer, ExclusiveNativeBuffer aOutBuffer, int aRegX)
        {
            IntPtr InMem = aInBuffer.MemoryPtr;
            IntPtr OutMem = aOutBuffer.MemoryPtr;
            // Stride is given in bytes; shifting by 2 turns it into 4-byte pixels per row. A
            // stride of 4096 bytes, for example, gives 1024 pixels.
            int InStride = aInBuffer.Stride >> 2;
            int RowsInUse = aInBuffer.RowsInUse;
            int ColumnsInUse = aInBuffer.ColumnsInUse;
            // The mask wraps row numbers by bitwise AND. With a mask of 1023, TopLine = 1022 and i
            // = 3, row (3 + 1022) & 1023 = 1 is read, so the region continues at the start of
            // memory after the last stored row.
            int RealRowIndex = (int)aInBuffer.CircularRowsMask;
            // TopLine is a long, so the masked row number and the offset built from it are
            // computed in 64 bits.
            long TopLine = aInBuffer.TopLine;
            uint* rowPixel;
            uint* upRow;
            uint* downRow;
            uint* InPixels = (uint*)InMem.ToPointer();
            uint* OutPixels = (uint*)OutMem.ToPointer();
            int i;
            int j;
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // The centre row and the rows above and below are each wrapped through the mask,
                // so neighbours stay correct when the region crosses the end of the buffer.
                rowPixel = InPixels + (InStride * ((i + TopLine) & RealRowIndex) + aRegX);
                uint* rowAbove = InPixels + (InStride * ((i - 1 + TopLine) & RealRowIndex) + aRegX);
                uint* rowBelow = InPixels + (InStride * ((i + 1 + TopLine) & RealRowIndex) + aRegX);
                // Columns are not wrapped: aRegX + j, plus or minus one, must stay inside the
                // stored row.
                for (j = 1; j < ColumnsInUse - 1; j++)
                {
                    /* Assigning relevant pointers for current block		 */
                    uint* row0Pixel = rowPixel + j;
                    uint* rowUpPixel = rowAbove + j;
                    uint* rowDownPixel = rowBelow + j;
                    /* Central pixel */
                    uint center9 = *row0Pixel;
                    uint block00 = *(rowUpPixel - 1);
                    uint block01 = *(rowUpPixel);
                    uint block02 = *(rowUpPixel + 1);
                    uint block10 = *(row0Pixel - 1);
                    uint block12 = *(row0Pixel + 1);
                    uint block20 = *(rowDownPixel - 1);
                    uint block21 = *(rowDownPixel);
                    uint block22 = *(rowDownPixel + 1);
                    /* Calculating average */
                    uint outValue = SeparatedAverage9u(center9, block00, block01, block02,
                          block10, block12, block20, block22, block21);
                    // Output rows are counted from the start of aOutBuffer, so region row i always
                    // lands in output row i.
                    OutPixels[i * InStride + j] = outValue;
                }
            }
            /* upper line */
            rowPixel = InPixels + (InStride * ((TopLine) & RealRowIndex) + aRegX);
            downRow = InPixels + (InStride * ((1 + TopLine) & RealRowIndex) + aRegX);
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                uint* row0Pixel = rowPixel + j;
                uint center9 = *row0Pixel;
                uint block00 = *(row0Pixel - 1);
                uint block02 = *(row0Pixel + 1);
                uint block10 = *(downRow + j - 1);
                uint block11 = *(downRow + j);
                uint block12 = *(downRow + j + 1);
                /* Calculating average */
                uint outValue = SeparatedAverage6u(center9, block00, block02,
                       block10, block12, block11);
                // Top-edge results go to output row 0.
                OutPixels[j] = outValue;
            }
            /* Bottom line */
            rowPixel = InPixels + (InStride * ((RowsInUse - 1 + TopLine) & RealRowIndex) + aRegX);
            // Together with rowPixel, set just above to the last region row, this gives the two
            // rows the bottom edge needs. The output index below uses i, still RowsInUse - 1 from
            // the interior loop.
            upRow = InPixels + (InStride * ((RowsInUse - 2 + TopLine) & RealRowIndex) + aRegX);
            for (j = 1; j < ColumnsInUse - 1; j++)
            {
                uint* row0Pixel = rowPixel + j;
                uint center9 = *row0Pixel;
                uint block00 = *(upRow + j - 1);
                uint block01 = *(upRow + j);
                uint block02 = *(upRow + j + 1);
                uint block10 = *(row0Pixel - 1);
                uint block11 = *(row0Pixel + 1);
                /* Calculating average */
                uint outValue = SeparatedAverage6u(center9, block00, block01, block02,
                       block10, block11);
                OutPixels[i * InStride + j] = outValue;
            }
            /* Left column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Each edge row recomputes its three wrapped row pointers, because neighbouring
                // region rows need not be next to each other in memory once the region crosses the
                // wrap.
                rowPixel = InPixels + (InStride * ((i + TopLine) & RealRowIndex) + aRegX);
                upRow = InPixels + (InStride * ((i - 1 + TopLine) & RealRowIndex) + aRegX);
                downRow = InPixels + (InStride * ((i + 1 + TopLine) & RealRowIndex) + aRegX);
                uint* row0Pixel = rowPixel;
                uint center9 = *row0Pixel;
                uint block00 = *(upRow);
                uint block01 = *(upRow + 1);
                uint block10 = *(row0Pixel + 1);
                uint block20 = *(downRow);
                uint block21 = *(downRow + 1);
                /* Calculating average */
                uint outValue = SeparatedAverage6u(center9, block00, block01,
                      block10, block20, block21);
                // The left edge writes output column 0, the region's first column.
                OutPixels[InStride * i] = outValue;
            }
            /* Right column */
            for (i = 1; i < RowsInUse - 1; i++)
            {
                // Right edge: the same per-row wrapping, with the centre at column ColumnsInUse -
                // 1 of the region. After this loop i is RowsInUse - 1, used by the lower corners.
                rowPixel = InPixels + (InStride * ((i + TopLine) & RealRowIndex) + aRegX);
                upRow = InPixels + (InStride * ((i - 1 + TopLine) & RealRowIndex) + aRegX);
                downRow = InPixels + (InStride * ((i + 1 + TopLine) & RealRowIndex) + aRegX);
                uint* row0Pixel = rowPixel + (ColumnsInUse - 1);
                uint center9 = *row0Pixel;
                uint block00 = *(upRow + ColumnsInUse - 2);
                uint block01 = *(upRow + ColumnsInUse - 1);
                uint block10 = *(row0Pixel - 1);
                uint block20 = *(downRow + ColumnsInUse - 2);
                uint block21 = *(downRow + ColumnsInUse - 1);
                /* Calculating average */
                uint outValue = SeparatedAverage6u(center9, block00, block01,
                      block10, block20, block21);
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            /* Upper left corner pixel */
            {
                // The upper corners use the wrapped top row and the wrapped row below it.
                rowPixel = InPixels + (InStride * ((TopLine) & RealRowIndex) + aRegX);
                downRow = InPixels + (InStride * ((1 + TopLine) & RealRowIndex) + aRegX);
                uint center9 = *rowPixel;
                uint block01 = *(rowPixel + 1);
                uint block10 = *(downRow);
                uint block11 = *(downRow + 1);
                /* Calculating average */
                uint outValue = SeparatedAverage4u(center9, block01, block10, block11);
                // The upper left corner result goes to the first output pixel.
                OutPixels[0] = outValue;
            }
            /* Lower left corner pixel */
            {
                // The lower corners use the wrapped last row and the wrapped row above it.
                rowPixel = InPixels + (InStride * ((RowsInUse - 1 + TopLine) & RealRowIndex) + aRegX);
                upRow = InPixels + (InStride * ((RowsInUse - 2 + TopLine) & RealRowIndex) + aRegX);
                uint center9 = *rowPixel;
                uint block00 = *(upRow);
                uint block01 = *(upRow + 1);
                uint block10 = *(rowPixel + 1);
                /* Calculating average */
                uint outValue = SeparatedAverage4u(center9, block00, block01, block10);
                // i is RowsInUse - 1 from the right-edge loop, so this writes the first pixel of
                // the last output row.
                OutPixels[i * InStride] = outValue;
            }
            /* Upper right corner pixel */
            {
                // Only the top row pointer is recomputed here. downRow still holds the wrapped
                // second region row set in the upper left corner block, so that block must run
                // before this one.
                rowPixel = InPixels + (InStride * ((TopLine) & RealRowIndex) + aRegX);
                uint* row0Pixel = rowPixel + ColumnsInUse - 1;
                uint center9 = *row0Pixel;
                uint block00 = *(row0Pixel - 1);
                uint block10 = *(downRow + ColumnsInUse - 2);
                uint block11 = *(downRow + ColumnsInUse - 1);
                /* Calculating average */
                uint outValue = SeparatedAverage4u(center9, block00, block10, block11);
                OutPixels[ColumnsInUse - 1] = outValue;
            } /* lower right corner pixel */
            {
                // Only the last row pointer is recomputed. upRow is reused from the lower left
                // corner block, where it was set to the wrapped second-to-last row.
                rowPixel = InPixels + (InStride * ((RowsInUse - 1 + TopLine) & RealRowIndex) + aRegX);
                uint* row0Pixel = rowPixel + ColumnsInUse - 1;
                uint center9 = *row0Pixel;
                uint block00 = *(upRow + ColumnsInUse - 2);
                uint block01 = *(upRow + ColumnsInUse - 1);
                uint block10 = *(row0Pixel - 1);
                /* Calculating average */
                uint outValue = SeparatedAverage4u(center9, block00, block01, block10);
                OutPixels[i * InStride + ColumnsInUse - 1] = outValue;
            }
            // The output takes on the snapshot's rows and columns in use; the region offset aRegX
            // is not recorded.
            aOutBuffer.RowsInUse = aInBuffer.RowsInUse;
            aOutBuffer.ColumnsInUse = aInBuffer.ColumnsInUse;
        }

        /// <summary>
        /// Creates an empty clone of the input and fills it with the single-plane box average from
        /// AverageRawChannel. The new buffer is returned to the caller and the input is left
        /// unchanged.
        /// </summary>
        private static ExclusiveNativeBuffer InterpolateRawChannel(ExclusiveNativeBuffer aInBuffer)
        {
            ExclusiveNativeBuffer OutBuffer = aInBuffer.CloneEmpty();
            AverageRawChannel(aInBuffer, OutBuffer);
            return OutBuffer;
        }
        #endregion
    }
}
