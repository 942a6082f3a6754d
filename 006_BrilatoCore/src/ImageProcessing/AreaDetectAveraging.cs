/*
 * Splits a margin-trimmed image into a centered grid, sums the pixels of each element and picks
 * the element whose sum differs most from the one directly above it, storing it in Result together
 * with a two-element-tall area. Initialize must run first, since it sets the grid size, element
 * counts and sum arrays that Execute fills. Execute may then call OptimizeXPosition to move the
 * chosen column to the middle of a run of columns with a similar jump. CheckSimilarity reads the
 * stored sums and Result to rate how closely another image of the same layout shows the same
 * vertical changes in that column.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Policy;

namespace Brilato.Core.ImageProcessing
{
    public class AreaDetectAveraging : ImageTask
    {
        #region private fields
        /// <summary>
        /// Default of 20 by 20 pixels; Initialize replaces it, and Execute, CheckSimilarity and
        /// OptimizeXPosition all read the replaced value.
        /// </summary>
        Size gridElementSize = new Size(20, 20);

        int marginLeft;
        int marginTop;
        int marginRight;
        int marginBottom;
        int effectiveWidth;
        int effectiveHeight;
        /// <summary>
        /// Whole elements that fit into the effective area; integer division drops the leftover
        /// pixels, which are never read.
        /// </summary>
        int numGridElementsX;
        int numGridElementsY;
        #endregion
        #region public properties
        /// <summary>
        /// Per-element pixel sums indexed [x, y], filled by Execute for gray images; once present
        /// they are cleared and reused rather than reallocated.
        /// </summary>
        public int[,] SumsGray { get; set; }
        /// <summary>
        /// Per-element sums indexed [x, y, channel], where channel 0 holds bits 16–23, channel 1
        /// bits 8–15 and channel 2 bits 0–7 of each 32-bit pixel; the top byte is not summed.
        /// </summary>
        public int[,,] SumsRGB { get; set; }
        /// <summary>
        /// Null until the end of the first Execute, and while null CheckSimilarity returns NaN and
        /// OptimizeXPosition does nothing.
        /// </summary>
        public AveragingResult Result { get; private set; }

        /// <summary>
        /// Try to improve the x position of the border by searching alike areas on the left and on the right
        /// </summary>
        public bool DoOptimizeXPosition { get; set; }
        /// <summary>
        /// Width in pixel for a logarithmic search for similar areas. This should not be set to less then 2 grid elements
        /// </summary>
        public int SearchWidthForXPositionImprovement { get; set; }
        /// <summary>
        /// Maximum allowed quality loss percentage devided 100. 
        /// </summary>
        public double AllowedQualityLossPercentage { get; set; }

        #endregion


        public AreaDetectAveraging()
        {
            // grid element size is determined for each image individually
        }

        /// <summary>
        /// Covers the best element and the element above it, so the vertical jump lies in its
        /// middle. Example: best (3, 5), grid 20×20, offset (15, 12) gives x 75, y 92, width 20,
        /// height 40. Needs best.Y ≥ 1, which Execute guarantees by starting at row 1 and comparing
        /// only rows above 0.
        /// </summary>
        private static Rectangle CalculateBestMatchRectangle(Point best, Size gridSize, Point gridOffset)
        {
            return new Rectangle(
                       best.X * gridSize.Width + gridOffset.X,
                       (best.Y- 1) * gridSize.Height + gridOffset.Y,
                       gridSize.Width,
                       gridSize.Height * 2
            );
        }



        /// <summary>
        /// Needs Initialize first. Gray images are read byte by byte with stride as the row length;
        /// color images are read as 32-bit pixels whose rows are exactly width pixels long.
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // initialize
            AveragingResult result = new();
            Size gridSize = gridElementSize;
            // An 8-bit row is padded by fewer than 4 bytes, while a 32-bit row is four times the
            // width. For width 101, stride 104 gives a difference of 3 (gray) and stride 404 gives
            // 303 (color).
            var isGrayImage = stride - width < 4;
            // The leftover after whole elements is halved onto the left and top. Example:
            // marginLeft 10, effectiveWidth 630 and element width 20 give 630 % 20 = 10, so X = 10
            // + 5 = 15.
            result.GridOffset = new Point(
                marginLeft + effectiveWidth % gridSize.Width / 2,
                marginTop + effectiveHeight % gridSize.Height / 2
                ); 
            // Counted in bytes for gray and in 32-bit pixels for color, which is why the row
            // length is stride in one case and width in the other.
            var sourceStartIndex = result.GridOffset.X + result.GridOffset.Y * (isGrayImage ? stride : width);   // center the grid and ignore the rest

            if (isGrayImage)
            {
                result.BestGridElement = new Point(0, 1);       // I -1 are important for logic below
                // Normally allocated by Initialize; it is cleared because the loop below adds onto
                // the existing values.
                if (SumsGray == null)
                {
                    SumsGray = new int[numGridElementsX, numGridElementsY];
                }
                else
                {
                    Array.Clear(SumsGray, 0, SumsGray.Length);
                }

                //Loop Gridelement-wise
                for (int yIndex = 0; yIndex < numGridElementsY; yIndex++)
                {
                    for (int xIndex = 0; xIndex < numGridElementsX; xIndex++)
                    {
                        //Calculate startIndex of the grid
                        var sourceStart = (byte*)sourceImagePointer + sourceStartIndex + yIndex * gridSize.Height * stride + xIndex * gridSize.Width;
                        var ptr = sourceStart;
                        // Loop pixel-wise within the grid element
                        for (int i = 0; i < gridSize.Height; i++)
                        {
                            for (var j = 0; j < gridSize.Width; j++)
                            {
                                SumsGray[xIndex, yIndex] += *ptr;
                                ptr++;
                            }
                            // Restarts at the element's next row, skipping the rest of the image
                            // row and any stride padding.
                            ptr = sourceStart + (i + 1) * stride;
                        }

                        //Check for maximum change (skip the fist line)
                        if (yIndex > 0)
                        {
                            int absDifference = Math.Abs(SumsGray[xIndex, yIndex] - SumsGray[xIndex, yIndex - 1]);
                            // The strict comparison keeps the first element in row-by-row scan
                            // order on ties. If every difference is 0, the default (0, 1) and a
                            // maximum of 0 remain.
                            if (absDifference > result.MaximumDifferenceAbsolute)
                            {
                                result.MaximumDifferenceAbsolute = absDifference;
                                result.BestGridElement = new Point(xIndex, yIndex);
                            }
                        }
                    }
                }
            }
            else
            {
                // Gray results keep the default ColorIndex of -1, which GetDifferenceOfSums uses
                // to choose SumsGray; color results start at channel 0.
                result.ColorIndex = 0;
                result.BestGridElement = new Point(0, 1);       // I -1 are important for logic below
                if (SumsRGB == null)
                {
                    SumsRGB = new int[numGridElementsX, numGridElementsY, 3];
                }
                else
                {
                    Array.Clear(SumsRGB, 0, SumsRGB.Length);
                }

                //Loop Gridelement-wise
                for (int yIndex = 0; yIndex < numGridElementsY; yIndex++)
                {
                    for (int xIndex = 0; xIndex < numGridElementsX; xIndex++)
                    {
                        //Calculate startIndex of the grid
                        var sourceStart = (uint*)sourceImagePointer + sourceStartIndex + yIndex * gridSize.Height * width + xIndex * gridSize.Width;
                        var ptr = sourceStart;
                        // Loop pixel-wise within the grid element
                        for (int i = 0; i < gridSize.Height; i++)
                        {
                            for (var j = 0; j < gridSize.Width; j++)
                            {
                                // collect sums per rgb color (ignore alpha)
                                SumsRGB[xIndex, yIndex, 0] += (byte)(*ptr >> 16);
                                SumsRGB[xIndex, yIndex, 1] += (byte)(*ptr >> 8);
                                SumsRGB[xIndex, yIndex, 2] += (byte)(*ptr);
                                ptr++;
                            }
                            ptr = sourceStart + (i + 1) * width;
                        }

                        //Check for maximum change (skip the fist line)
                        if (yIndex > 0)
                        {
                            // Picks the channel with the largest sum in the current element (the
                            // lowest index on ties) and compares it with the same channel of the
                            // element above. Example: sums (5000, 8000, 8000) pick channel 1.
                            int former = 0, currentValue = 0;
                            for (int i = 0; i < 3; i++)
                            {
                                if (SumsRGB[xIndex, yIndex, i] > currentValue)
                                {
                                    currentValue = SumsRGB[xIndex, yIndex, i];
                                    former = i;
                                }
                            }

                            int absDifference = Math.Abs(currentValue - SumsRGB[xIndex, yIndex - 1, former]);
                            if (absDifference > result.MaximumDifferenceAbsolute)
                            {
                                result.MaximumDifferenceAbsolute = absDifference;
                                result.BestGridElement = new Point(xIndex, yIndex);
                                result.ColorIndex = former; // capture color channel with the highest value for later comparson
                            }
                        }
                    }
                }
            }
            
            result.BestMatchingArea = CalculateBestMatchRectangle(result.BestGridElement, gridSize, result.GridOffset);
            
            // Stored before optimizing because OptimizeXPosition reads and updates Result in
            // place.
            Result = result;

            if (DoOptimizeXPosition)
            {
                OptimizeXPosition(            
                    SearchWidthForXPositionImprovement,
                    AllowedQualityLossPercentage);
            }
        }
        
        /// <summary>
        /// Needs an earlier Execute on an image with the same grid, and reads only column
        /// Result.BestGridElement.X. The score compares the sum of vertical jumps between
        /// consecutive elements of that column in the new image with the same sum taken from the
        /// stored sums.
        /// </summary>
        public unsafe double CheckSimilarity(IntPtr imageComparePointer, int stride, int width, int numberOfLinesToUse)
        {
            if(Result == null)
            {
                return double.NaN;
            }
            
            AveragingResult result = Result;
            Size gridSize = gridElementSize;
            var isGrayImage = stride - width < 4;
            var sourceStartIndex = result.GridOffset.X + result.GridOffset.Y * (isGrayImage ? stride : width);   // center the grid and ignore the rest
            double absSum = 0;  // sum positive differences
            double sumAbsSum = 0;   // sum differences of the stored sums
            int lastSum = 0;
            int numberOfPixelsInGridElement = gridSize.Width * gridSize.Height;

            int startYIndex = 0;
            int endYIndex = numGridElementsY;           // use all lines by default

            // A line count above two element heights restricts the gray check to a centered band
            // of rows. Example: element height 20, 30 rows and 200 lines give lineCount 10, so
            // rows 10 to 19 are used.
            if(numberOfLinesToUse > gridSize.Height *2) 
            {
                int lineCount = Math.Min(numberOfLinesToUse / gridSize.Height, numGridElementsY);
                startYIndex = (numGridElementsY - lineCount) / 2 ;
                endYIndex = startYIndex + lineCount; 
            }

            if (isGrayImage)
            {
                //Loop Gridelement-wise
                for (int yIndex = startYIndex; yIndex < endYIndex; yIndex++)
                {
                        // used fixed gridElement for the check. If the crop size has been changed the userequired matching element can be far away from x=0
                    int xIndex = result.BestGridElement.X;

                    //Calculate startIndex of the grid
                    var sourceStart = (byte*)imageComparePointer + sourceStartIndex + yIndex * gridSize.Height * stride + xIndex * gridSize.Width;
                    var ptr = sourceStart;
                    int sum = 0;

                    // Loop pixel-wise within the grid
                    for (int i = 0; i < gridSize.Height; i++)
                    {
                        for (var j = 0; j < gridSize.Width; j++)
                        {                            
                            sum += *ptr;
                            ptr++;
                        }
                        ptr = sourceStart + (i + 1) * stride;
                    }

                    // skip fist line
                    if(yIndex > startYIndex)
                    {
                        // The band's first row has no neighbor above it within the band, so it
                        // only seeds lastSum.
                        absSum += Math.Abs(sum - lastSum);
                        sumAbsSum += Math.Abs(SumsGray[xIndex, yIndex] - SumsGray[xIndex, yIndex - 1]);
                    }

                    lastSum = sum;
                }
            }
            else
            {
                //Loop Gridelement-wise
                for (int yIndex = 0; yIndex < numGridElementsY; yIndex++)
                {
                    // The color branch walks every row of the column and adds all three channels
                    // of each pixel into a single sum.
                    int xIndex = result.BestGridElement.X;

                    //Calculate startIndex of the grid
                    var sourceStart = (uint*)imageComparePointer + sourceStartIndex + yIndex * gridSize.Height * width + xIndex * gridSize.Width;
                    var ptr = sourceStart;
                    int sum = 0;

                    // Loop pixel-wise within the grid
                    for (int i = 0; i < gridSize.Height; i++)
                    {
                        for (var j = 0; j < gridSize.Width; j++)
                        {
                            // ignore alpha
                            sum += (byte)(*ptr >> 16);
                            sum += (byte)(*ptr >> 8);
                            sum += (byte)(*ptr);
                            ptr++;
                        }
                        ptr = sourceStart + (i + 1) * width;
                    }

                    if (yIndex > 0)
                    {
                        absSum += Math.Abs(sum - lastSum);
                        for (int i=0; i < 3; i++)
                        {
                            // The stored side adds per-channel absolute differences, while the new
                            // side uses the difference of the combined three-channel sums.
                            sumAbsSum += Math.Abs(SumsRGB[xIndex, yIndex, i] - SumsRGB[xIndex, yIndex-1, i]);
                        }
                    }

                    lastSum = sum;
                }
            }

            //Maximum possible change:
            var rgbFactor = isGrayImage ? 1 : 3;
            // maxChange cancels out in the ratio below, so the score depends only on sumAbsSum /
            // absSum.
            double maxChange = numberOfPixelsInGridElement * numGridElementsY * rgbFactor * 255.0 ;
            double quotient = sumAbsSum / maxChange;
            double result2 = absSum/ maxChange;

            // Gives 1 when both totals match and drops by the relative deviation in either
            // direction. Stored 900 against new 1000 gives ratio 0.9 and score 0.9, and 1100 gives
            // 1.1 and also 0.9. A ratio above 2 gives a negative score.
            return 1.0 -  Math.Abs(1.0 - quotient/result2);
        }

        /// <summary>
        /// Works only on the stored sums and Result, not on pixels, so it must follow Execute.
        /// </summary>
        public void OptimizeXPosition(int searchWidthInPixel, double allowedQualityLossPercentage)
        {
            if(Result == null) return;

            var maxXIndex = numGridElementsX - 1;
            // Number of columns to check on each side. A search width of 200 with element width 20
            // gives 9, then the range is clamped to the grid.
            var halfSearch = searchWidthInPixel / gridElementSize.Width - 1;
            var minGridElementX = Math.Max(Result.BestGridElement.X - halfSearch, 0);
            var maxGridElementX = Math.Min(Result.BestGridElement.X + halfSearch, maxXIndex);  // amount of grid elements to check on the left and right side
            var bestMatch = Result.BestGridElement;

            // The reference is the signed vertical difference at the best element, taken in the
            // channel Execute chose, or in the gray sums when ColorIndex is -1.
            int bestDiff = GetDifferenceOfSums(bestMatch.X, bestMatch.Y, Result.ColorIndex);
                       
            // After a break, left and right hold the outermost accepted columns. When a side never
            // breaks, its loop leaves the index one step past its clamped limit, for example -1
            // when the best column is 0.
            int left, right;

            // go left
            for (left = bestMatch.X - 1; left >= minGridElementX; left--)
            {
                var diff = GetDifferenceOfSums(left, bestMatch.Y, Result.ColorIndex);
                if(!IsValidDifference(bestDiff, diff, allowedQualityLossPercentage))
                {
                    left++; // go back to the last good result
                    break;
                }
            }

            // go rigt
            for (right = bestMatch.X + 1; right <= maxGridElementX; right++)
            {
                var diff = GetDifferenceOfSums(right, bestMatch.Y, Result.ColorIndex);
                if (!IsValidDifference(bestDiff, diff, allowedQualityLossPercentage))
                {
                    right--; // go back to the last good result
                    break;
                }
            }

            var recognizedWidth = right - left;
            
            // Border should at least be detected with 4 grid elements (minimal inner size). In this case, no optimization is done (e.g. inspection frame mean line is 2 grid elements wide )
            if(recognizedWidth < 4) return; 

            // Moves to the middle of the accepted run and keeps the row. Example: left 3 and right
            // 9 give width 6 and column 6.
            Result.BestGridElement = new Point(left + recognizedWidth / 2, Result.BestGridElement.Y);
            Result.BestMatchingArea = CalculateBestMatchRectangle(Result.BestGridElement, gridElementSize, Result.GridOffset);
            
        }

        /// <summary>
        /// Rejects a neighbor difference that is zero or has the opposite sign. Otherwise quality
        /// is |best / current| and must not exceed 1 + allowed, so only neighbors weaker than the
        /// best are limited. Best 1000 and current 800 give 1.25, accepted when allowed is at least
        /// 0.25; a stronger neighbor gives a value below 1 and always passes.
        /// </summary>
        private static bool IsValidDifference(int diffBest, int diffCurrent, double allowedQualityLossPercentage)
        {
            if((diffBest > 0 && diffCurrent < 0) || (diffBest < 0 && diffCurrent > 0) || diffCurrent == 0) // an adjacent gray value should never show the same difference but inverted
            {
                return false;
            }

            double quality = Math.Abs((double)diffBest / (double)Math.Abs(diffCurrent));

            return quality - 1 <= allowedQualityLossPercentage; 
        }

        /// <summary>
        /// Returns the signed sum of the element minus the element above, so yIndex must be at
        /// least 1. A colorIndex of -1 selects the gray sums, and 0 to 2 select a color channel.
        /// </summary>
        private int GetDifferenceOfSums(int xIndex, int yIndex, int colorIndex)
        {
            if(colorIndex == -1)
            {
                return SumsGray[xIndex, yIndex] - SumsGray[xIndex, yIndex - 1];
            }
            else
            {
                return SumsRGB[xIndex, yIndex, colorIndex] - SumsRGB[xIndex, yIndex - 1, colorIndex];
            }
            
        }

        /// <summary>
        /// Must run before Execute. Only the array for isGrayImage is allocated here; Execute
        /// allocates the other if it is missing. Example: width 1000, margins 50 and 50 and element
        /// width 20 give effectiveWidth 900 and 45 columns.
        /// </summary>
        public void Initialize(int marginLeft, int marginTop, int marginRight, int marginBottom, Size gridElementSize, int imageWidth, int imageHeight, bool isGrayImage)
        {
            this.gridElementSize = gridElementSize; // to keep checkSimilarity working

            this.marginLeft = marginLeft;
            this.marginTop = marginTop;
            this.marginRight = marginRight;
            this.marginBottom = marginBottom;
            effectiveWidth = imageWidth - (marginLeft + marginRight);
            effectiveHeight = imageHeight - (marginTop + marginBottom);
            numGridElementsX = effectiveWidth / gridElementSize.Width;
            numGridElementsY = effectiveHeight / gridElementSize.Height;

            if(isGrayImage)
            {
                SumsGray = new int[numGridElementsX, numGridElementsY];
            }
            else
            {
                SumsRGB = new int[numGridElementsX, numGridElementsY, 3];
            }            
        }
    }
}
