/*
 * Finds how far a live image region has shifted against a template region, by normalised
 * cross-correlation over a small grid of offsets. SetupTemplateImage must run first: it sizes and
 * allocates every buffer and offset grid, converts the template to luma and stores its sums.
 * SetupLiveImage then converts the live region and builds summed-area tables from it.
 * CalculateLiveCorrelationSums reads any window's sums from those tables, and Registration scores
 * each grid offset with CalculateNCC. The validate and profile methods cross-check and time this
 * fast path against direct summation and nqNccBgra32 reference results.
 */
using System;
using System.Linq;
using TubeContracts.Inspection.Buffers;
using NLog;
using System.Diagnostics;
using System.Runtime.InteropServices.ComTypes;
using TubeSpeedBaseAlgorithms;
using static TubeSpeedBaseAlgorithms.nqBaseAlgorithms;
using ImagingCore;
using System.Windows;

namespace Brilato.Core
{
    public class nqFastNcc64x64
    {
        /// <summary>
        /// Luma of the live search region, packed two 16-bit pixels per buffer column, so the
        /// buffer has half as many columns as the region has pixels across.
        /// </summary>
        private Native.ExclusiveNativeBuffer mLumaLiveImage16;
        private Native.ExclusiveNativeBuffer mLumaTemplateImage16;
        /// <summary>
        /// Summed-area tables of the live luma and of its squares, one 32-bit entry per pixel. Once
        /// SetupLiveImage finishes, entry [x, y] holds the total over all pixels at or left of
        /// column x and at or above row y.
        /// </summary>
        private Native.ExclusiveNativeBuffer mLumaLiveImageSumTable32;
        private Native.ExclusiveNativeBuffer mLumaLiveImageSumSqTable32;

        /// <summary>
        /// Forwarded to the luma conversion of both images. Each SetupTemplateImage call sets it
        /// anew, so the live image is converted with the template's setting.
        /// </summary>
        private bool mEnableRegistrationFineTuningNCCWeightedAveraging = true;
        
        /// <summary>
        /// Correlation window size. Initialize replaces these defaults and rounds the width up to a
        /// multiple of 32.
        /// </summary>
        public int mXWindow = 64;
        public int mYWindow = 64;
        /// <summary>
        /// Search radius: offsets run from -4 to +4 on each axis, which gives 9 positions per axis.
        /// The luma buffers carry this margin on every side of the window.
        /// </summary>
        private int mXRange = 4;
        private int mYRange = 4;
        private int mXSearchWindow;
        private int mYSearchWindow;

        /// <summary>
        /// Template sum and sum of squares over its zero-offset window. They are computed once per
        /// SetupTemplateImage and reused for every offset in Registration.
        /// </summary>
        private long mFastTemplateSum;
        private long mFastTemplateSumSq;

        /// <summary>
        /// Offset grids stored as [0, i] = x and [1, i] = y, built by FillOffsets: 81 entries for
        /// both axes, 9 for x only, 9 for y only and 1 for neither.
        /// </summary>
        private int[,] mNCCoffsetsXY;
        private int[,] mNCCoffsetsXonly;
        private int[,] mNCCoffsetsYonly;
        private int[,] mNCCoffsetsZero;
        
        public nqFastNcc64x64()
        {            
        }
        //----------------------
        protected static double CalculateNCC(
            int xWindow, int yWindow, 
            long SumI, long SumSqI,
            long SumT, long SumSqT, long SumIT)
        {

            // xWindow * yWindow is multiplied as int and only then widened to long; a 64 x 64
            // window gives K = 4096.
            long K = xWindow * yWindow;

            double SumSqI_SumI2 =
                ((double)K * (double)SumSqI) -
                ((double)SumI * (double)SumI);

            double SumSqT_SumT2 =
                ((double)K * (double)SumSqT) -
                ((double)SumT * (double)SumT);

            double Divisor = (SumSqI_SumI2) * (SumSqT_SumT2);

            // K * SumIT and SumI * SumT are computed in long arithmetic; only their difference is
            // converted to double for the division.
            double NCC =
                ((K * SumIT) - (SumI * SumT)) /
                Math.Sqrt(Divisor);

            return NCC;
        }
        //----------------------
        protected void Initialize(
            int registrationFineTuningWindowSizeWidth,
            int registrationFineTuningWindowSizeHeight,
            bool enableRegistrationFineTuningNCCWeightedAveraging)
        {
            mEnableRegistrationFineTuningNCCWeightedAveraging = enableRegistrationFineTuningNCCWeightedAveraging;

            // Rounds the width up to a multiple of 32: 50 becomes (50 + 31) / 32 * 32 = 64, 64
            // stays 64, and 65 becomes 96. The height is used as given.
            mXWindow = (registrationFineTuningWindowSizeWidth + 31) / 32 * 32;
            mYWindow = registrationFineTuningWindowSizeHeight;

            // The search region adds the range on both sides, so a 64-pixel window with range 4
            // gives 72. A multiple of 32 plus 8 is always even, so halving it for the packed
            // 16-bit buffers drops no pixel.
            mXSearchWindow = mXWindow + (2 * mXRange);
            mYSearchWindow = mYWindow + (2 * mYRange);

            // Releases the buffers of any earlier setup before replacing them with ones sized for
            // the new window.
            mLumaLiveImage16?.Dispose();
            mLumaTemplateImage16?.Dispose();
            mLumaLiveImageSumTable32?.Dispose();
            mLumaLiveImageSumSqTable32?.Dispose();

            //sets values Height, Width and Stride
            mLumaLiveImage16 = new Native.ExclusiveNativeBuffer(nameof(mLumaLiveImage16),
                mXSearchWindow / 2, mYSearchWindow);

            //mXSearchWindow is divisible by 2
            mLumaLiveImage16.ColumnsInUse = mXSearchWindow / 2;
            mLumaLiveImage16.RowsInUse = mYSearchWindow;

            //sets values Height, Width and Stride
            mLumaTemplateImage16 = new Native.ExclusiveNativeBuffer(nameof(mLumaTemplateImage16),
                mXSearchWindow / 2, mYSearchWindow);
            mLumaTemplateImage16.ColumnsInUse = mXSearchWindow / 2;
            mLumaTemplateImage16.RowsInUse = mYSearchWindow;

            //sets values Height, Width and Stride
            mLumaLiveImageSumTable32 = new Native.ExclusiveNativeBuffer(nameof(mLumaLiveImageSumTable32),
                mLumaLiveImage16.Width * 2, mLumaLiveImage16.Height);

            //sets values Height, Width and Stride
            mLumaLiveImageSumSqTable32 = new Native.ExclusiveNativeBuffer(nameof(mLumaLiveImageSumSqTable32),
                mLumaLiveImage16.Width * 2, mLumaLiveImage16.Height);

            mNCCoffsetsXY = FillOffsets(mXRange, mYRange);
            mNCCoffsetsXonly = FillOffsets(mXRange, 0);
            mNCCoffsetsYonly = FillOffsets(0, mYRange);
            mNCCoffsetsZero = FillOffsets(0, 0);
        }
        //----------------------
        public void SetupTemplateImage(
            IExclusiveNativeBuffer templateImage, int xStart, int yStart,
            int registrationFineTuningWindowSizeWidth = 64,
            int registrationFineTuningWindowSizeHeight = 64,
            bool enableRegistrationFineTuningNCCWeightedAveraging = true)
        {
            Initialize(registrationFineTuningWindowSizeWidth, registrationFineTuningWindowSizeHeight,
                enableRegistrationFineTuningNCCWeightedAveraging);

            //template image is 4 pixels bigger than search image.
            //template image starts 4 pixels above search and to the left.
            //both template and live buffers are 32 bits wide, and have 2 pixels in each 16 bit integer.
            //Template and live buffers are the width of the search range, and are 16 bit.
            //function converts 32bit template image in buffer to 16bit template in mLumaTemplateImage16
            fastConvertBgra32ToGray16ByLuminocity((Native.ExclusiveNativeBuffer)templateImage,
                xStart - mXRange,
                yStart - mYRange,
                mLumaTemplateImage16,
                mXSearchWindow, mYSearchWindow, mEnableRegistrationFineTuningNCCWeightedAveraging);

            // Offsets mXRange and mYRange skip the margin, so these sums cover exactly the
            // mXWindow x mYWindow pixels starting at (xStart, yStart), the template's zero-offset
            // window.
            mFastTemplateSum = fastCalculateSumI16(mLumaTemplateImage16, mXRange, mYRange, mXWindow, mYWindow);
            mFastTemplateSumSq = fastCalculateSumSqI16(mLumaTemplateImage16, mXRange, mYRange, mXWindow, mYWindow);

        }
        //----------------------
        public void SetupLiveImage(Native.ExclusiveNativeBuffer liveImage, int xStart, int yStart)
        {
            //live image is 4 pixels bigger than search image.
            //live image starts 4 pixels above search and to the left.
            //both template and live buffers are 32 bits wide, and have 2 pixels in each 16 bit integer.
            //converts to luma, and stores results in mLumaLiveImage16
            fastConvertBgra32ToGray16ByLuminocity(liveImage,
                xStart - mXRange,
                yStart - mYRange,
                mLumaLiveImage16,
                mXSearchWindow,
                mYSearchWindow, mEnableRegistrationFineTuningNCCWeightedAveraging);

            //fast horizontal summing operations for sum, sum squared
            //Summation tables are 32 bits wide, because partial result of addition
            //has to be 32 bits
            fastCalculateRunningHSumSumSqFromI16ToI32(mLumaLiveImage16,
                mLumaLiveImageSumTable32,
                mLumaLiveImageSumSqTable32);

            //Fast vertical summing operation - on sum
            //result 32bits
            fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumTable32);

            //Fast vertical summing operation - on sum squared
            //result 32bits
            fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumSqTable32);

        }
        /// <summary>
        /// Same steps as the ExclusiveNativeBuffer overload, applied to a snapshot buffer. The live
        /// region that starts mXRange and mYRange before (xStart, yStart) becomes luma. A
        /// horizontal running sum, then an in-place vertical one, turns both tables into
        /// summed-area tables: pixels [1 2 / 3 4] become [1 3 / 3 7] after the horizontal pass and
        /// [1 3 / 4 10] after the vertical. Template state is left untouched, so several live
        /// images can be registered against one template.
        /// </summary>
        public void SetupLiveImage(Native.ExclusiveNativeSnapshotBuffer liveImage, int xStart, int yStart)
        {
            //live image is 4 pixels bigger than search image.
            //live image starts 4 pixels above search and to the left.
            //both template and live buffers are 32 bits wide, and have 2 pixels in each 16 bit integer.
            //converts to luma, and stores results in mLumaLiveImage16
            fastConvertBgra32ToGray16ByLuminocity(liveImage,
                xStart - mXRange,
                yStart - mYRange,
                mLumaLiveImage16,
                mXSearchWindow,
                mYSearchWindow, mEnableRegistrationFineTuningNCCWeightedAveraging);

            //fast horizontal summing operations for sum, sum squared
            //Summation tables are 32 bits wide, because partial result of addition
            //has to be 32 bits
            fastCalculateRunningHSumSumSqFromI16ToI32(mLumaLiveImage16,
                mLumaLiveImageSumTable32,
                mLumaLiveImageSumSqTable32);

            //Fast vertical summing operation - on sum
            //result 32bits
            fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumTable32);

            //Fast vertical summing operation - on sum squared
            //result 32bits
            fastCalculateInPlaceRunningVSumFromI32ToI32(mLumaLiveImageSumSqTable32);

        }
        //---------------
        public void CalculateLiveCorrelationSums(int xOff, int yOff,
            out int sum, out int sumSq, out int sumCorr)
        {
            // The window for offset (xOff, yOff) starts at column mXRange + xOff and row mYRange +
            // yOff; this entry is the table total up to its bottom-right corner. xOff and yOff
            // must lie within -range..+range to stay inside the tables: xOff = 4 reaches column 4
            // + 4 + 64 - 1 = 71, the last of 72.
            int fourCornerArea =
                mLumaLiveImageSumTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff + mYWindow - 1];

            int fourCornerSumSq =
                mLumaLiveImageSumSqTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff + mYWindow - 1];


            // The diagonal entry above and left of the window's top-left corner is added back,
            // because the left strip and the above strip both subtract it. It exists only when the
            // window starts past column 0 and row 0.
            int threeCornerR1Area = 0;
            int threeCornerR1SumSq = 0;
            if ((xOff > -mXRange) && (yOff > -mYRange))
            {
                threeCornerR1Area =
                    mLumaLiveImageSumTable32.Int32[mXRange + xOff - 1, mYRange + yOff - 1];
                threeCornerR1SumSq =
                    mLumaLiveImageSumSqTable32.Int32[mXRange + xOff - 1, mYRange + yOff - 1];
            }

            int threeCornerLeftArea = 0;
            int threeCornerLeftSumSq = 0;
            // At xOff = -mXRange the window starts at column 0, so there is no strip to its left
            // and the term stays 0.
            if (xOff > -mXRange)
            {
                threeCornerLeftArea =
                    mLumaLiveImageSumTable32.Int32[mXRange + xOff - 1, mYRange + yOff + mYWindow - 1];
                threeCornerLeftSumSq =
                    mLumaLiveImageSumSqTable32.Int32[mXRange + xOff - 1, mYRange + yOff + mYWindow - 1];
            }

            int threeCornerAboveArea = 0;
            int threeCornerAboveSumSq = 0;
            // At yOff = -mYRange the window starts at row 0, so there is no strip above it and the
            // term stays 0.
            if (yOff > -mYRange)
            {
                threeCornerAboveArea =
                    mLumaLiveImageSumTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff - 1];
                threeCornerAboveSumSq =
                    mLumaLiveImageSumSqTable32.Int32[mXRange + xOff + mXWindow - 1, mYRange + yOff - 1];
            }

            // Inclusion-exclusion on the summed-area table: for the table [1 3 / 4 10], the 1x1
            // window at (1, 1) gives 10 - 4 - 3 + 1 = 4, the original pixel.
            sum = fourCornerArea - threeCornerLeftArea - threeCornerAboveArea + threeCornerR1Area;

            sumSq = fourCornerSumSq - threeCornerLeftSumSq - threeCornerAboveSumSq + threeCornerR1SumSq;


            // The cross term depends on both images, so no table can hold it; it is summed
            // directly against the template's zero-offset window.
            sumCorr = fastCalculateSumCorrI16(
                mLumaLiveImage16,
                mXRange + xOff, mYRange + yOff,
                mLumaTemplateImage16,
                mXRange, mYRange,
                mXWindow, mYWindow);
        }

        //-----------------
        private static int[,] FillOffsets(int xDistance, int yDistance)
        {
            // The grid has (2*xDistance + 1)(2*yDistance + 1) points, e.g. 9 x 9 = 81 for distance
            // 4 on both axes. Points are stored row by row, y outer and x inner, so for distances
            // (1, 1) the order is (-1,-1), (0,-1), (1,-1), (-1,0), and so on.
            int[,] iret = new int[2, ((xDistance * 2) + 1) * ((yDistance * 2) + 1)];

            int count = 0;
            for (int y = -yDistance; y <= yDistance; y++)
            {
                for (int x = -xDistance; x <= xDistance; x++)
                {
                    iret[0, count] = x;
                    iret[1, count] = y;
                    count++;
                }
            }

            return iret;
        }
        //---------------

        public double Registration(
            bool aDisableXSynchronisation,
            bool aDisableYSynchronisation,
            int aShiftX,
            out int aRelX,
            out int aRelY)
        {
            // Picks the grid that matches the enabled axes, scores each offset with NCC, and
            // returns the best score with its offset in aRelX and aRelY. aShiftX is added to every
            // x offset when reading the live tables but not to the reported aRelX, so the result
            // is relative to the shifted position. aShiftX plus the grid's x offsets must stay
            // within plus or minus mXRange.
            int[,] offsets;

            if ((!aDisableXSynchronisation) && (!aDisableYSynchronisation))
            {
                offsets = mNCCoffsetsXY;
            }
            else if ((!aDisableXSynchronisation) && (aDisableYSynchronisation))
            {
                offsets = mNCCoffsetsXonly;
            }
            else if ((aDisableXSynchronisation) && (!aDisableYSynchronisation))
            {
                offsets = mNCCoffsetsYonly;
            }
            else if ((aDisableXSynchronisation) && (aDisableYSynchronisation))
            {
                offsets = mNCCoffsetsZero;
            }
            else
            {
                offsets = mNCCoffsetsXY;
            }


            int ibest = (-1);
            // Starts below the lowest possible NCC of -1, so any finite score replaces it.
            double max = (-2);

            // GetUpperBound returns the last index, not the count, so the loop runs inclusively:
            // 0..80 for the full grid.
            int numOffsets = offsets.GetUpperBound(1);

            for (int i = 0; i <= numOffsets; i++)
            {
                int liveSum, liveSumSq, sumCorr;
                CalculateLiveCorrelationSums(offsets[0, i] + aShiftX, offsets[1, i],
                    out liveSum, out liveSumSq, out sumCorr);

                double nccReg =
                    CalculateNCC(mXWindow, mYWindow,
                    liveSum, liveSumSq,
                    mFastTemplateSum, mFastTemplateSumSq,
                    sumCorr);

                // The strict comparison keeps the first of equal scores in grid order, and a NaN
                // score never wins.
                if (nccReg > max)
                {
                    max = nccReg;
                    ibest = i;
                }
            }

            // ibest stays -1 only when no offset scored above -2, e.g. when every window is flat;
            // the offset is then (0, 0) and -2 is returned.
            if (ibest >= 0)
            {
                aRelX = offsets[0, ibest];
                aRelY = offsets[1, ibest];
            }
            else
            {
                aRelX = 0;
                aRelY = 0;
            }

            return (max);
        }
        //-----------------
        public void Validate(int xOff, int yOff,
            int xTemplateOff, int yTemplateOff)
        {
            // Runs InternalValidate only for its checks and discards the sums; a mismatch surfaces
            // as an exception.
            int fastLiveSumTable32;
            int fastLiveSumSqTable32;
            int fastSumCorrI16;

            InternalValidate(xOff, yOff, xTemplateOff, yTemplateOff,
                out fastLiveSumTable32,
                out fastLiveSumSqTable32,
                out fastSumCorrI16);

        }
        /// <summary>
        /// Needs both Setup calls for the current images. Recomputes the live window's sum and sum
        /// of squares by plain summation and compares them with the fast helpers and with the table
        /// lookups, then compares the correlation, throwing on the first difference. The table path
        /// always correlates against the template's zero-offset window, so the correlation check
        /// compares matching windows only when xTemplateOff and yTemplateOff are 0, as FullValidate
        /// passes.
        /// </summary>
        public void InternalValidate(int xOff, int yOff,
            int xTemplateOff, int yTemplateOff,
            out int fastLiveSumTable32,
            out int fastLiveSumSqTable32,
            out int fastSumCorrI16)
        {
            // This constant is true, so every check below always runs.
            const bool eESDEBUG = true;

            //mXSearchWindow, mYSearchWindow are the same values for both template
            //and live - search window sizes.
            //mXRange and mYRange = 4.

            //Sum of all 16 bit lumas in live image in window at offset mXRange + xOff, mYRange + yOff
            long sumI16 =
                nqNccInt32.I16Sum(
                mLumaLiveImage16,
                mXRange + xOff,
                mYRange + yOff,
                mXWindow, mYWindow);

            //Sum of squares of all 16 bit lumas in live image in window at offset mXRange + xOff, mYRange + yOff
            long sumSqI16 =
                nqNccInt32.I16SumSq(
                    mLumaLiveImage16,
                    mXRange + xOff,
                    mYRange + yOff,
                    mXWindow, mYWindow);

            //correlates the live window with the template window
            //at offset mXRange + xTemplateOff, mYRange + yTemplateOff
            long sumCorrI16 =
                nqNccInt32.fastCalculateSumCorrI16(
                    mLumaLiveImage16,
                    mXRange + xOff,
                    mYRange + yOff,
                    mLumaTemplateImage16,
                    mXRange + xTemplateOff,
                    mYRange + yTemplateOff,
                    mXWindow, mYWindow);

            #region DEBUG
            if (eESDEBUG)
            {
                long fastSumI16 =
                    fastCalculateSumI16(
                    mLumaLiveImage16,
                    mXRange + xOff,
                    mYRange + yOff,
                    mXWindow, mYWindow);

                if (sumI16 != fastSumI16)
                    throw new Exception("sumI16 <> fastSumI16");

                long fastSumSqI16 =
                    fastCalculateSumSqI16
                        (mLumaLiveImage16,
                        mXRange + xOff,
                        mYRange + yOff,
                        mXWindow, mYWindow);

                if (sumSqI16 != fastSumSqI16)
                    throw new Exception("sumSqI16 <> fastSumSqI16");
            }
            #endregion

            int liveSumI16 = 0;
            int liveSumSqI16 = 0;

            //calculates liveSumI16 (sum), liveSumSqI16 (sumSq), and fastSumCorrI16 (sumCorr)
            //from already calculated tables mLumaLiveImageSumTable32, mLumaLiveImageSumSqTable32
            CalculateLiveCorrelationSums(xOff, yOff,
                out liveSumI16,
                out liveSumSqI16,
                out fastSumCorrI16);

            #region DEBUG
            if (eESDEBUG)
            {
                //This value (sumI16) in if statement below is pre-calculated double iteration across live
                //This value (liveSumI16) in if statement below is calculated by fast horiz, then fast vert
                if (sumI16 != liveSumI16)
                    throw new Exception("sumI16! <> fastSumTable32");

                //This value (sumSqI16) in if statement below is pre-calculated double iteration across live
                //This value (liveSumSqI16) in if statement below is calculated by fast horiz, then fast vert
                if (sumSqI16 != liveSumSqI16)
                    throw new Exception("sumSqI16 <> fastSumSqTable32");

                //This value (sumCorrI16) in if statement below is pre-calculated double iteration across live
                if (sumCorrI16 != fastSumCorrI16)
                    throw new Exception("sumCorrI16 <> fastSumCorrI16");
            }
            #endregion

            // Only the table-derived sums are returned; the directly summed values serve only as
            // references.
            fastLiveSumTable32 = liveSumI16;
            fastLiveSumSqTable32 = liveSumSqI16;
        }

        //-------------------------
        public void FullValidate(
            Native.ExclusiveNativeBuffer imageLive, int xStart, int yStart,
            Native.ExclusiveNativeBuffer imageTemplate,
           int xOff, int yOff)
        {
            // Forces a 64 x 64 window and builds both luma stages from the same (xStart, yStart),
            // with the live window moved by (xOff, yOff). It then checks the fast sums, the
            // template sums and the final NCC against nqNccBgra32 results computed straight from
            // the BGRA images. The NCC check uses exact double equality, so both paths must give
            // identical values.
            SetupTemplateImage(imageTemplate,
                xStart, yStart,
                64, 64);

            SetupLiveImage(imageLive, xStart, yStart);

            int liveSumTable32, liveSumSqTable32, sumCorrI16;
            InternalValidate(xOff, yOff, 0, 0,
                out liveSumTable32, out liveSumSqTable32, out sumCorrI16);

            long liveSumBgra32 = nqNccBgra32.BGRA32Sum(imageLive,
                xStart + xOff, yStart + yOff, mXWindow, mYWindow);

            long liveSumSqBgra32 = nqNccBgra32.BGRA32SumSq(imageLive,
                xStart + xOff, yStart + yOff, mXWindow, mYWindow);

            long templateSumBgra32 = nqNccBgra32.BGRA32Sum(imageTemplate,
                xStart, yStart, mXWindow, mYWindow);

            long templateSumSqBgra32 = nqNccBgra32.BGRA32SumSq(imageTemplate,
                xStart, yStart, mXWindow, mYWindow);

            long sumCorrBgra32 = nqNccBgra32.BGRA32SumCorr(
                imageLive, xStart + xOff, yStart + yOff,
                imageTemplate, xStart, yStart,
                mXWindow, mYWindow);

            if (liveSumBgra32 != liveSumTable32)
                throw new Exception("liveSumBgra32 <> fastLiveSumTable32");

            if (liveSumSqBgra32 != liveSumSqTable32)
                throw new Exception("liveSumSqBgra32 <> fastLiveSumSqTable32");

            if (sumCorrBgra32 != sumCorrI16)
                throw new Exception("sumCorrBgra32 <> fastSumCorrI16");

            if (templateSumBgra32 != mFastTemplateSum)
                throw new Exception("templateSumBgra32 <> mFastTemplateSum");

            if (templateSumSqBgra32 != mFastTemplateSumSq)
                throw new Exception("templateSumSqBgra32 <> mFastTemplateSumSq");

            double fastNCC = CalculateNCC(mXWindow, mYWindow,
                liveSumTable32, liveSumSqTable32, mFastTemplateSum, mFastTemplateSumSq, sumCorrI16);

            double Bgra32NCC = nqNccBgra32.NCC(
                imageLive, xStart + xOff, yStart + yOff,
                imageTemplate, xStart, yStart, mXWindow, mYWindow);

            if (fastNCC != Bgra32NCC)
                throw new Exception("fastNCC <> Bgra32NCC");

        }
        //---------------------------
        public void FullValidateProfile(
            Native.ExclusiveNativeBuffer imageLive, int xStart, int yStart,
            Native.ExclusiveNativeBuffer imageTemplate,
           int xOff, int yOff)
        {
            // Times the direct BGRA32 NCC over all 81 offsets against the fast path, whose time
            // includes one SetupLiveImage plus 81 table lookups. The loops overwrite the xOff and
            // yOff arguments.
            SetupTemplateImage(imageTemplate,
                xStart, yStart,
                64, 64);

            int liveSumTable32, liveSumSqTable32, sumCorrI16;

            double frequency = Stopwatch.Frequency;
            long TicksNCC = 0;
            long TicksFastNCC = 0;

            for (xOff = -mXRange; xOff <= mXRange; xOff++)
            {
                for (yOff = -mYRange; yOff <= mYRange; yOff++)
                {
                    long start = Stopwatch.GetTimestamp();

                    double result =
                    nqNccBgra32.NCC(imageLive,
                        xStart + xOff, yStart + yOff,
                        imageTemplate,
                        xStart, yStart,
                        mXWindow, mYWindow);

                    long end = Stopwatch.GetTimestamp();

                    TicksNCC += end - start;

                }
            }

            long start64 = Stopwatch.GetTimestamp();

            SetupLiveImage(imageLive, xStart, yStart);

            long end64 = Stopwatch.GetTimestamp();

            TicksFastNCC += end64 - start64;

            for (xOff = -mXRange; xOff <= mXRange; xOff++)
            {
                for (yOff = -mYRange; yOff <= mYRange; yOff++)
                {
                    long start = Stopwatch.GetTimestamp();

                    CalculateLiveCorrelationSums(xOff, yOff,
                    out liveSumTable32,
                    out liveSumSqTable32,
                    out sumCorrI16);

                    double fastNCC = CalculateNCC(mXWindow, mYWindow,
                        liveSumTable32, liveSumSqTable32,
                        mFastTemplateSum, mFastTemplateSumSq,
                        sumCorrI16);

                    long end = Stopwatch.GetTimestamp();

                    TicksFastNCC += end - start;
                }
            }

            // Ticks are converted to milliseconds as ticks * 1000 / Stopwatch.Frequency.
            double tNCC = ((double)TicksNCC) * 1000 / frequency;
            double tFastNCC = ((double)TicksFastNCC) * 1000 / frequency;

        }

        //-------------------------
        public void FullValidateProfile2(
            Native.ExclusiveNativeBuffer imageLive, int xStart, int yStart,
            Native.ExclusiveNativeBuffer imageTemplate,
           int xOff, int yOff)
        {
            // Works like FullValidateProfile but interleaves both computations at each offset, and
            // throws if any offset's fast NCC differs from the reference.
            SetupTemplateImage(imageTemplate,
                xStart, yStart,
                64, 64);

            int liveSumTable32, liveSumSqTable32, sumCorrI16;

            double frequency = Stopwatch.Frequency;
            long TicksNCC = 0;
            long TicksFastNCC = 0;

            long start64 = Stopwatch.GetTimestamp();
            SetupLiveImage(imageLive, xStart, yStart);
            long end64 = Stopwatch.GetTimestamp();
            TicksFastNCC += end64 - start64;

            for (xOff = -mXRange; xOff <= mXRange; xOff++)
            {
                for (yOff = -mYRange; yOff <= mYRange; yOff++)
                {
                    long start = Stopwatch.GetTimestamp();

                    double Bgra32 =
                    nqNccBgra32.NCC(imageLive,
                        xStart + xOff, yStart + yOff,
                        imageTemplate,
                        xStart, yStart,
                        mXWindow, mYWindow);

                    long end = Stopwatch.GetTimestamp();

                    TicksNCC += end - start;

                    start = Stopwatch.GetTimestamp();

                    CalculateLiveCorrelationSums(xOff, yOff,
                    out liveSumTable32,
                    out liveSumSqTable32,
                    out sumCorrI16);

                    double fastNCC = CalculateNCC(mXWindow, mYWindow,
                        liveSumTable32, liveSumSqTable32,
                        mFastTemplateSum, mFastTemplateSumSq,
                        sumCorrI16);

                    end = Stopwatch.GetTimestamp();

                    TicksFastNCC += end - start;

                    if (fastNCC != Bgra32)
                        throw new Exception("fastNCC <> Bgra32NCC");

                }

            }

            double tNCC = ((double)TicksNCC) * 1000 / frequency;
            double tFastNCC = ((double)TicksFastNCC) * 1000 / frequency;

        }
        //-------------------------
    }
}
