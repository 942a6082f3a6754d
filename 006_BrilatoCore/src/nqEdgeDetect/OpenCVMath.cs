/*
 * Locates the strongest edge region of an image. The main search splits a BGRA buffer into
 * channels, shrinks them and merges them into an integer grayscale. Each interior pixel is then
 * scored by how far its lookup-table value (a truncated base-2 logarithm minus one) differs from
 * its eight neighbours. The score is weighted toward the centre and summed per column and per row,
 * and a fixed window slid over those sums picks an x and a y position. nqEdgeMathTemplate owns the
 * reusable buffers, sums, lookup table and weights that the search takes as parameters.
 */
using System;

using System.Drawing;
using TubeSpeedAlgorithms;

namespace nqEdgeDetect
{
    public static class EdgeMath
    {
        /// <summary>
        /// Returns a new bitmap of the same size in which R, G and B are each replaced by their
        /// average while alpha is kept; the caller owns and must dispose it. For example, a pixel
        /// (90, 120, 150) becomes about (120, 120, 120).
        /// </summary>
        public static Bitmap MakeGrayscale3(Bitmap original)
        {
            if (original == null)
            {
                throw new ArgumentNullException(nameof(original));
            }

            // create a blank bitmap the same size as original
            Bitmap newBitmap = new Bitmap(original.Width, original.Height);

            // get a graphics object from the new image
            Graphics g = Graphics.FromImage(newBitmap);

            // create the grayscale ColorMatrix
            System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix(new float[][]
               {
                new float[] {.33333f, .33333f, .33333f, 0, 0},
                new float[] {.33333f, .33333f, .33333f, 0, 0},
                new float[] {.33333f, .33333f, .33333f, 0, 0},
                new float[] {0, 0, 0, 1, 0},
                new float[] {0, 0, 0, 0, 1},
               });

            // create some image attributes
            using (System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes())
            {

                // set the color matrix attribute
                attributes.SetColorMatrix(colorMatrix);

                // draw the original image on the new image
                // using the grayscale color matrix
                g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                           0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);

                // dispose the Graphics object
                g.Dispose();
                return newBitmap;
            }
        }

        /// <summary>
        /// Redraws the input into a new Format32bppRgb bitmap with no colour matrix, so only the
        /// pixel format changes; the caller owns the result.
        /// </summary>
        public static Bitmap Make32Bpp(Bitmap original)
        {
            if (original == null)
            {
                throw new ArgumentNullException(nameof(original));
            }
            // create a blank bitmap the same size as original
            Bitmap newBitmap = new Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            // get a graphics object from the new image
            Graphics g = Graphics.FromImage(newBitmap);

            // some image attributes
            using (System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes())
            {


                // draw the original image on the new image
                g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                           0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);

                // dispose the Graphics object
                g.Dispose();
                return newBitmap;
            }
        }

        /// <summary>
        /// Results come only through the out parameters, and the returned Bitmap is null. max_x_idx
        /// and max_y_idx are window start positions in full-image coordinates, and duration_ms
        /// covers every step including the window search. ysums needs ColumnsInUse minus both
        /// horizontal pads entries and xsums RowsInUse minus both vertical pads, which is how
        /// nqEdgeMathTemplate sizes them.
        /// </summary>
        public static Bitmap MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(Native.ExclusiveNativeBuffer aInputBuf, Native.ExclusiveNativeBufferRGBTuple aMorphBufferrs, Native.ExclusiveNativeBufferRGBTuple aChannelBufers, Native.ExclusiveNativeBuffer aTempBuffer, int window, int pad_left, int pad_right, int pad_top, int pad_bottom, out double duration_ms, double[] ysums, double[] xsums, double[] lookup, double[] weight_x, double[] weight_y, out int max_x_idx, out int max_y_idx)
        {
            int width = aInputBuf.ColumnsInUse;
            int height = aInputBuf.RowsInUse;

            // The sums accumulate with +=, so they are cleared first; without this, values from
            // the previous call would carry over.
            Array.Clear(ysums, 0, ysums.Length);
            Array.Clear(xsums, 0, xsums.Length);

            var rect = new Rectangle(0, 0, width, height);

            var timeStart = System.Diagnostics.Stopwatch.GetTimestamp();

            // Split to B, G, R
            nqAlgorithms.fastBGRASplitToBGRSignedByte(aInputBuf, aChannelBufers);

            // Each channel is shrunk into its own morph buffer, with aTempBuffer used as scratch
            // space.
            nqAlgorithms.fastShrinkNof8(aChannelBufers.R, aMorphBufferrs.R, aTempBuffer, 1, 2);
            nqAlgorithms.fastShrinkNof8(aChannelBufers.G, aMorphBufferrs.G, aTempBuffer, 1, 2);
            nqAlgorithms.fastShrinkNof8(aChannelBufers.B, aMorphBufferrs.B, aTempBuffer, 1, 2);

            int new_pad_left = pad_left;
            int new_pad_right = pad_right;
            int new_pad_top = pad_top;
            int new_pad_bottom = pad_bottom;

            // log_xy_delta is the same buffer as aTempBuffer, so the merged grayscale overwrites
            // the shrink scratch data; the merge must therefore run after all three shrinks.
            var log_xy_delta = aTempBuffer;
            Native.ExclusiveNativeBufferRGBTuple.CreateInt32GrayscaleFromChannelsSignedByte(log_xy_delta, aMorphBufferrs.R.ColumnsInUse, aMorphBufferrs.R.RowsInUse, 0,
                                                            aMorphBufferrs.R, aMorphBufferrs.G, aMorphBufferrs.B, 1);

            double e = double.MaxValue;


            // Only rows and columns inside the pads are scored. Each pixel also reads one row
            // above and below and one column on either side, so every pad must be at least 1 to
            // stay inside the buffer.
            for (int k = new_pad_top; k < log_xy_delta.Height - new_pad_bottom; k++)
            {
                unsafe
                {
                    // Row addresses are computed from Stride in bytes and then cast to int
                    // pointers, because the merged grayscale holds 32-bit values.
                    int* bufP = (int*)((byte*)log_xy_delta.MemoryPtr + log_xy_delta.Stride * k);
                    int* bufP_up = (int*)((byte*)log_xy_delta.MemoryPtr + log_xy_delta.Stride * (k - 1));
                    int* bufP_down = (int*)((byte*)log_xy_delta.MemoryPtr + log_xy_delta.Stride * (k + 1));
                    int* centerMorph = bufP + new_pad_left;
                    int* leftMorph = bufP + new_pad_left - 1;
                    int* rightMorph = bufP + new_pad_left + 1;
                    int* upMorph = bufP_up + new_pad_left;
                    int* upLeftMorph = bufP_up + new_pad_left - 1;
                    int* upRightMorph = bufP_up + new_pad_left + 1;
                    int* downMorph = bufP_down + new_pad_left;
                    int* downLeftMorph = bufP_down + new_pad_left - 1;
                    int* downRightMorph = bufP_down + new_pad_left + 1;

                    for (int i = new_pad_left; i < log_xy_delta.Width - new_pad_right; i++)
                    {
                        int centerMorphV = *centerMorph;
                        // Each merged value indexes the 256-entry lookup table, so the values must
                        // lie in 0..255.
                        double tmp_left = Math.Abs(lookup[*leftMorph] - lookup[centerMorphV]);
                        double tmp_right = Math.Abs(lookup[*rightMorph] - lookup[centerMorphV]);
                        double tmp_up = Math.Abs(lookup[*upMorph] - lookup[centerMorphV]);
                        double tmp_down = Math.Abs(lookup[*downMorph] - lookup[centerMorphV]);
                        double tmp_upleft = Math.Abs(lookup[*upLeftMorph] - lookup[centerMorphV]);
                        double tmp_upright = Math.Abs(lookup[*upRightMorph] - lookup[centerMorphV]);
                        double tmp_downleft = Math.Abs(lookup[*downLeftMorph] - lookup[centerMorphV]);
                        double tmp_downright = Math.Abs(lookup[*downRightMorph] - lookup[centerMorphV]);

                        // Example: a centre with lookup value 2 and all eight neighbours at 4
                        // gives del = 8 * 2 = 16. With weight_x[i] = 0.75 and weight_y[k] = 1.0,
                        // that becomes 12.
                        double del = tmp_left + tmp_right + tmp_up + tmp_down + tmp_upleft + tmp_upright + tmp_downleft + tmp_downright;
                        del *= weight_x[i] * weight_y[k];
                        if (e > del) e = del;

                        // ysums is indexed by column and xsums by row, both shifted so the first
                        // scored pixel lands at index 0.
                        ysums[i - pad_left] += del;
                        xsums[k - pad_top] += del;
                        // All nine pointers advance together, keeping the 3x3 neighbourhood
                        // centred on the next column.
                        centerMorph++; leftMorph++; rightMorph++;
                        upMorph++; upLeftMorph++; upRightMorph++;
                        downMorph++; downLeftMorph++; downRightMorph++;
                    }
                }
            }


            // The forward search gives the first window with the largest total, shifted into image
            // coordinates by adding pad_left. The reverse search gives the last such window,
            // turned into its start position by subtracting from the size. For example, with width
            // 1000, pads of 50 and window 256, a reverse index j becomes 1000 - j - 50 - 256.
            var max_x_idx_fwd = FindMaxWindow_double(ysums, window, width, pad_left, pad_right) + pad_left;
            var max_x_idx_rev = width - FindMaxWindowReverse_double(ysums, window, width, pad_left, pad_right) - pad_right - window;
            var max_y_idx_fwd = FindMaxWindow_double(xsums, window, height, pad_top, pad_bottom) + pad_top;
            var max_y_idx_rev = height - FindMaxWindowReverse_double(xsums, window, height, pad_top, pad_bottom) - pad_bottom - window;

            var duration_ticks = System.Diagnostics.Stopwatch.GetTimestamp() - timeStart;
            duration_ms = (double)duration_ticks / System.Diagnostics.Stopwatch.Frequency * 1000.0;

            // If the reverse start lies between the forward start and one window further on, the
            // two starts are averaged. Forward 100 and reverse 180 with window 256 give 140; a
            // reverse start of 400 lies beyond 356, so 100 is kept.
            if (max_x_idx_rev < max_x_idx_fwd || max_x_idx_rev > max_x_idx_fwd + window)
            {
                max_x_idx = max_x_idx_fwd;
            }
            else
            {
                max_x_idx = (max_x_idx_rev + max_x_idx_fwd) / 2;
            }

            if (max_y_idx_rev < max_y_idx_fwd || max_y_idx_rev > max_y_idx_fwd + window)
            {
                max_y_idx = max_y_idx_fwd;
            }
            else
            {
                max_y_idx = (max_y_idx_rev + max_y_idx_fwd) / 2;
            }

            return null;
        }

        /// <summary>
        /// Integer variant with its own indexing: s_sums has real_length - window entries, and
        /// s_sums[0] totals the first window values. Each later entry subtracts sums[l - window]
        /// and adds sums[l]. Because max_value starts at 0 and only a strictly larger total moves
        /// the index, totals that are all at or below zero return 0.
        /// </summary>
        static int FindMaxWindow(int[] sums, int window, int length, int pad_left, int pad_right)
        {
            int real_length = length - pad_left - pad_right;
            int[] s_sums = new int[real_length - window];
            int max_index = 0;
            int max_value = 0;

            //init the algo
            for (int ai = 0; ai < window; ai++)
                s_sums[0] += sums[ai];

            for (int l = window + 1; l < real_length; l++)
            {
                s_sums[l - window] = s_sums[l - window - 1] - sums[l - window] + sums[l];
            }

            max_index = 0;
            max_value = 0;
            for (int i = 0; i < s_sums.Length; i++)
                if (s_sums[i] > max_value)
                {
                    max_value = s_sums[i];
                    max_index = i;
                }

            return max_index;
        }

        /// <summary>
        /// s_sums[j] is the total of sums[j .. j + window - 1], and each entry is derived from the
        /// previous one in constant time. The index of the first strictly largest total is
        /// returned, in the range 0..real_length - window, and window must not exceed real_length.
        /// Example: sums [1, 3, 2, 5], window 2, length 4, no pads gives totals 4, 5 and 7, so 2 is
        /// returned.
        /// </summary>
        static int FindMaxWindow_double(double[] sums, int window, int length, int pad_left, int pad_right)
        {
            int real_length = length - pad_left - pad_right;
            double[] s_sums = new double[real_length - window + 1];
            double max_value = 0;

            //init the algo
            for (int ai = 0; ai < window; ai++)
                s_sums[0] += sums[ai];

            for (int l = window + 1; l <= real_length; l++)
            {
                s_sums[l - window] = s_sums[l - window - 1] - sums[l - window - 1] + sums[l - 1];
            }

            // Starting at double.MinValue lets the first total win even when every total is zero
            // or negative.
            max_value = double.MinValue;
            int max_index = 0;
            for (int i = 0; i < s_sums.Length; i++)
                if (s_sums[i] > max_value)
                {
                    max_value = s_sums[i];
                    max_index = i;
                }

            return max_index;
        }

        /// <summary>
        /// Reads sums from the end, with the same real_length - window entries and the same start
        /// of 0 for max_value, so totals that are all non-positive also return 0.
        /// </summary>
        static int FindMaxWindowReverse(int[] sums, int window, int length, int pad_left, int pad_right)
        {
            int real_length = length - pad_left - pad_right;
            int[] s_sums = new int[real_length - window];
            int max_index = 0;
            int max_value = 0;

            //init the algo
            for (int ai = 0; ai < window; ai++)
                s_sums[0] += sums[real_length - ai - 1];

            for (int l = window + 1; l < real_length; l++)
            {
                s_sums[l - window] = s_sums[l - window - 1] - sums[real_length - 1 - (l - window)] + sums[real_length - 1 - l];
            }

            max_index = 0;
            max_value = 0;
            for (int i = 0; i < s_sums.Length; i++)
                if (s_sums[i] > max_value)
                {
                    max_value = s_sums[i];
                    max_index = i;
                }

            return max_index;
        }

        /// <summary>
        /// s_sums[j] totals the window that ends at sums[real_length - 1 - j], so the first maximum
        /// found is the rightmost one. Example: sums [1, 3, 2, 5], window 2 gives totals 7, 5 and
        /// 4, so 0 is returned, meaning the window that starts at index 2.
        /// </summary>
        static int FindMaxWindowReverse_double(double[] sums, int window, int length, int pad_left, int pad_right)
        {
            int real_length = length - pad_left - pad_right;
            double[] s_sums = new double[real_length - window + 1];
            double max_value = 0;

            //init the algo
            for (int ai = 0; ai < window; ai++)
                s_sums[0] += sums[real_length - ai - 1];

            for (int l = window + 1; l <= real_length; l++)
            {
                s_sums[l - window] = s_sums[l - window - 1] - sums[real_length - (l - window)] + sums[real_length - l];
            }

            max_value = double.MinValue;
            int max_index = 0;
            for (int i = 0; i < s_sums.Length; i++)
                if (s_sums[i] > max_value)
                {
                    max_value = s_sums[i];
                    max_index = i;
                }

            return max_index;
        }
    }

    /// <summary>
    /// Holds, as a process-wide singleton, everything the edge search needs between calls: native
    /// channel, morph and temp buffers, per-column and per-row sums, the shared lookup table and
    /// the centre weights. Callers configure it through the public SetParams, which replaces
    /// buffers only when a compared parameter differs.
    /// </summary>
    public class nqEdgeMathTemplate : IDisposable
    {
        /// <summary>
        /// Created with newMode true, so CreateBuffers also allocates the two double[,] arrays.
        /// </summary>
        public static readonly nqEdgeMathTemplate Instance = new nqEdgeMathTemplate(true);

        /// <summary>
        /// Flag to indicate the present algorithm vs. the new one
        /// </summary>
        private readonly bool newMode;

        /// <summary>
        /// All four pads are 50 until SetParams supplies other values.
        /// </summary>
        private const int pad = 50;

        private const int logCropShrink = 1;
        private const double logCropShrink_double = 1.0;

        Native.ExclusiveNativeBufferRGBTuple morphBuffers = null;
        Native.ExclusiveNativeBufferRGBTuple channelBuffers = null;
        Native.ExclusiveNativeBuffer tempBuffer;

        public int CurrentPadLeft { get { return currentPadLeft; } }
        public int CurrentPadRight { get { return currentPadRight; } }
        public int CurrentPadTop { get { return currentPadTop; } }
        public int CurrentPadBottom { get { return currentPadBottom; } }

        double[] ysums;
        double[] xsums;

        /// <summary>
        /// Allocated only when newMode is set, sized [width, height] with width as the first
        /// dimension.
        /// </summary>
        double[,] log_xy_delta;
        double[,] nrm_xy_delta;

        public double Current_val_p { get { return current_val_p; } }
        public double Current_val_0 { get { return current_val_0; } }

        static readonly double[] lookup = new double[256]; // exponents of two

        protected nqEdgeMathTemplate(bool aNewMode)
        {
            newMode = aNewMode;
        }
        static nqEdgeMathTemplate()
        {
            // Starting at 1 avoids Math.Log(0), and lookup[0] keeps its default of 0. Values 1, 2
            // and 3 map to 0, 4 maps to 1, 8 to 2, and 255 to 6 (7.99 - 1 truncated).
            for (int i = 1; i < 256; i++)
            {
                // -1 since floor() doesn't work
                lookup[i] = (int)(Math.Log(i) / Math.Log(2) - 1);
                if (lookup[i] < 0)
                    lookup[i] = 0;
            }
        }

        private double[] weight_x;
        private double[] weight_y;

        private int currentWidth;
        private int currentHeight;
        private int currentPadLeft = nqEdgeMathTemplate.pad;
        private int currentPadRight = nqEdgeMathTemplate.pad;
        private int currentPadTop = nqEdgeMathTemplate.pad;
        private int currentPadBottom = nqEdgeMathTemplate.pad;
        private int currentWindow = 256;
        /// <summary>
        /// With these defaults the weights run from 0.75 at the edges to 0.75 + 0.25 = 1.0 at the
        /// centre.
        /// </summary>
        private double current_val_p = 0.25;
        private double current_val_0 = 0.75;


        public int CurrentWidth { get { return currentWidth; } }
        public int CurrentHeight { get { return currentHeight; } }

        /// <summary>
        /// Checks only width and height, ignoring the pads and the window.
        /// </summary>
        public bool IsSizeActuall(int aWidth, int aHeight)
        {
            return (aWidth == currentWidth) && (aHeight == currentHeight);
        }
        public bool IsSizeActuall(int aWidth, int aHeight, int aWindow, 
            int aPadLeft, int aPadTop, int aPadRight, int aPadBottom)
        {
            return (aWidth == currentWidth) && (aHeight == currentHeight) 
                && (aWindow == currentWindow) 
                && (aPadLeft == currentPadLeft) 
                && (aPadTop == currentPadTop) 
                && (aPadRight == currentPadRight) 
                && (aPadBottom == currentPadBottom);
        }

        /// <summary>
        /// Allocates new full-size buffers and sum arrays trimmed by the pads; width 1000 with pads
        /// of 50 and 50 gives 900 column sums. Old buffers are not freed here, so both SetParams
        /// overloads call DestroyBuffers first.
        /// </summary>
        protected void CreateBuffers(int aWidth, int aHeight,
            int aPadLeft, int aPadTop, int aPadRight, int aPadBottom)
        {
            morphBuffers = new Native.ExclusiveNativeBufferRGBTuple("morphBuffers", aWidth, aHeight);
            channelBuffers = new Native.ExclusiveNativeBufferRGBTuple("channelBuffers", aWidth, aHeight);

            tempBuffer = new Native.ExclusiveNativeBuffer("tempBuffer", aWidth, aHeight, 4, false, false, true);
            ysums = new double[aWidth - aPadLeft - aPadRight];
            xsums = new double[aHeight - aPadTop - aPadBottom];
            if (newMode)
            {
                log_xy_delta = new double[aWidth, aHeight];
                nrm_xy_delta = new double[aWidth, aHeight];
            }

            currentWidth = aWidth;
            currentHeight = aHeight;
            currentPadLeft = aPadLeft;
            currentPadTop = aPadTop;
            currentPadRight = aPadRight;
            currentPadBottom = aPadBottom;
        }

        protected void CalculateWeightingBuffers(int aWidth, int aHeight,
        double aValue_P, double aValue_0)
        {
            // x_c and y_c are doubles so that 2 * i / x_c divides in floating point.
            var x_c = (double)aWidth;
            var y_c = (double)aHeight;
            var x_c_idx = aWidth / 2;
            var y_c_idx = aHeight / 2;

            weight_x = new double[aWidth];
            weight_y = new double[aHeight];
            // Weights rise linearly from aValue_0 at the border to aValue_0 + aValue_P at the
            // centre and are mirrored. Width 1000 with P 0.25 and 0 at 0.75 gives 0.75 at columns
            // 0 and 999 and 1.0 at columns 499 and 500.
            for (int i = 0; i <= x_c_idx; i++)
            {
                var curr_weight = (2 * i / x_c) * aValue_P + aValue_0;
                weight_x[i] = curr_weight;
                weight_x[aWidth - i - 1] = curr_weight;

            }
            for (int k = 0; k <= y_c_idx; k++)
            {
                var curr_weight = (2 * k / y_c) * aValue_P + aValue_0;
                weight_y[k] = curr_weight;
                weight_y[aHeight - k - 1] = curr_weight;
            }
            // Stored so that the public SetParams can skip the recomputation when the same values
            // arrive again.
            current_val_p = aValue_P;
            current_val_0 = aValue_0;
        }


        /// <summary>
        /// Only the native buffers are disposed; the managed sum, delta and weight arrays are left
        /// for CreateBuffers to replace.
        /// </summary>
        protected void DestroyBuffers()
        {
            TubeInterop.Termination.SafeDispose(ref morphBuffers);
            TubeInterop.Termination.SafeDispose(ref channelBuffers);
            TubeInterop.Termination.SafeDispose(ref tempBuffer);
        }

        /// <summary>
        /// These accessors hand out the owned buffers and arrays for passing to the EdgeMath
        /// search. The instance keeps ownership and may replace them on the next SetParams.
        /// </summary>
        public Native.ExclusiveNativeBufferRGBTuple MorphBuffers
        {
            get
            {
                return morphBuffers;
            }
        }
        public Native.ExclusiveNativeBufferRGBTuple ChannelBuffers
        {
            get
            {
                return channelBuffers;
            }
        }
        public Native.ExclusiveNativeBuffer TempBuffer
        {
            get
            {
                return tempBuffer;
            }
        }
        public static double[] Lookup
        {
            get { return lookup; }
        }
        public double[] Ysums
        {
            get { return ysums; }
        }
        public double[] Xsums
        {
            get { return xsums; }
        }
        public double[,] Log_xy_delta
        {
            get { return log_xy_delta; }
        }
        public double[,] Nrm_xy_delta
        {
            get { return nrm_xy_delta; }
        }
        public double[] Weight_x
        {
            get { return weight_x; }
        }
        public double[] Weight_y
        {
            get { return weight_y; }
        }

        /// <summary>
        /// Keeps the current pads and weighting values and rebuilds only when the width or height
        /// changes.
        /// </summary>
        private void SetParams(int aWidth, int aHeight)
        {
            if (!IsSizeActuall(aWidth, aHeight))
            {
                DestroyBuffers();
                CreateBuffers(aWidth, aHeight, currentPadLeft, currentPadTop, currentPadRight, currentPadBottom);
                CalculateWeightingBuffers(aWidth, aHeight, current_val_p, current_val_0);
            }
        }
        public void SetParams(int aWidth, int aHeight, int aWindow,
            int aPadLeft, int aPadTop, int aPadRight, int aPadBottom,
            double aValue_P, double aValue_0)
        {
            // A difference in width, height, window or any of the four pads rebuilds all buffers
            // and weights. Otherwise only a change in either weighting value recomputes the
            // weights, reusing the existing buffers.
            if (!IsSizeActuall(aWidth, aHeight, aWindow,
                aPadLeft, aPadTop, aPadRight, aPadBottom))
            {
                DestroyBuffers();
                CreateBuffers(aWidth, aHeight, aPadLeft, aPadTop, aPadRight, aPadBottom);
                CalculateWeightingBuffers(aWidth, aHeight, aValue_P, aValue_0);
            } else
            {
                if ((current_val_p != aValue_P) || (current_val_0 != aValue_0))
                {
                    CalculateWeightingBuffers(aWidth, aHeight, aValue_P, aValue_0);
                }
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Only the disposing path releases the native buffers; when called from the finalizer,
        /// nothing is freed here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyBuffers();
            }
        }
        ~nqEdgeMathTemplate()
        {
            Dispose(false);
        }
        #endregion
    }
}
