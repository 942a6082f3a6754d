/*
 * Finds where a rectangular pattern cut from a template image lies in a live image. It tries every
 * integer shift within clamped search offsets and keeps the shift with the lowest summed absolute
 * difference over the first three bytes of each 4-byte pixel. The constructor intersects the
 * pattern with the template, clamps the offsets so every shifted pattern stays inside the template
 * bounds, and caches the template's per-channel mean, which only the zero-mean mode reads. Run
 * dispatches to one of three scans that differ in pointer width and in whether channel means are
 * subtracted. Each returns the best shift and a quality of one minus its best score over the
 * maximum score.
 */
using System;
using System.Drawing;

namespace Brilato.Core.PatternMatching
{
    public class FastPatternSearch
    {
        /// <summary>
        /// Chooses the scan that Run dispatches to: the int-pointer plain difference, the
        /// int-pointer zero-mean difference, or the byte-pointer plain difference.
        /// </summary>
        public enum SearchMode
        {
            IntSAD = 0,
            IntZSAD,
            ByteSAD,
        };

        /// <summary>
        /// Source of the pattern pixels; its Width and Height also bound the search offsets, and it
        /// is set once in the constructor.
        /// </summary>
        private readonly Native.ExclusiveNativeBuffer templateImage;

        /// <summary>
        /// Pattern rectangle in template coordinates, already cut down to TemplateDomain, so it may
        /// end up smaller than the one passed in.
        /// </summary>
        private Rectangle patternArea;
        private int searchOffsetLeft;
        private int searchOffsetTop;
        private int searchOffsetRight;
        private int searchOffsetBottom;

        /// <summary>
        /// Per-channel integer mean of the pattern area for bytes 0, 1 and 2, computed once because
        /// the template does not change between runs.
        /// </summary>
        private int[] templateAverage;

        /// <summary>
        /// Offsets are inclusive and relative to the pattern's own position, so the defaults test
        /// an 11 by 11 grid of 121 shifts from -5 to +5 in each direction.
        /// </summary>
        public FastPatternSearch(Native.ExclusiveNativeBuffer templateImage, Rectangle patternArea, int searchOffsetLeft = -5, int searchOffsetTop = -5, int searchOffsetRight = 5, int searchOffsetBottom = 5)
        {
            if (templateImage == null)
                throw new ArgumentNullException("templateImage");
            this.templateImage = templateImage;
            this.patternArea = patternArea;

            //  pattern must be inside template
            this.patternArea.Intersect(TemplateDomain);

            // The left and top clamps raise a negative offset until the shifted pattern starts at
            // 0 or later: a pattern at Left 2 with offset -5 ends with offset -2.
            this.searchOffsetLeft = searchOffsetLeft;
            this.searchOffsetTop = searchOffsetTop;
            this.searchOffsetRight = searchOffsetRight;
            this.searchOffsetBottom = searchOffsetBottom;

            //	search offsets must be within the template domain as well
            //	so if the domain is smaller than the pattern at a certain offset, it decreases them
            this.searchOffsetLeft = searchOffsetLeft;
            while (this.searchOffsetLeft + this.patternArea.Left < 0) this.searchOffsetLeft++;
            this.searchOffsetTop = searchOffsetTop;
            while (this.searchOffsetTop + this.patternArea.Top < 0) this.searchOffsetTop++;
            // Rectangle.Right is Left plus Width, one past the last column, so the check allows
            // the shifted pattern to end exactly at the template edge: Width 100, Right 98 and
            // offset 5 give offset 2.
            this.searchOffsetRight = searchOffsetRight;
            while (this.searchOffsetRight + this.patternArea.Right > templateImage.Width) this.searchOffsetRight--;
            // If the clamps leave a start offset above its end offset, the scan loops never run
            // and the result stays at shift (0,0) with quality 0.
            this.searchOffsetBottom = searchOffsetBottom;
            while (this.searchOffsetBottom + this.patternArea.Bottom > templateImage.Height) this.searchOffsetBottom--;

            // An empty pattern area after the intersection makes the area zero in GetAverage, and
            // its integer division throws DivideByZeroException here.
            templateAverage = GetAverage(this.templateImage, this.patternArea);
        }


        /// <summary>
        /// Whole template as a rectangle at the origin, used to clip the pattern area.
        /// </summary>
        public Rectangle TemplateDomain
        {
            get
            {
                return new Rectangle(0, 0, templateImage.Width, templateImage.Height);
            }
        }
        /// <summary>
        /// Any mode value other than IntZSAD or ByteSAD falls through to the int-pointer SAD scan.
        /// </summary>
        public PatternMatchingResult Run(Native.ExclusiveNativeBuffer liveImage, SearchMode searchMode = SearchMode.IntSAD)
        {
            switch (searchMode)
            {
                case SearchMode.IntZSAD:
                    return Run4BytePointerZSAD(liveImage);
                case SearchMode.ByteSAD:
                    return Run1BytePointerSAD(liveImage);
                default:
                    return Run4BytePointerSAD(liveImage);
            };
        }

        /// <summary>
        /// Performs pattern search based on TemplateDomain and SearchPosition definitions.
        /// </summary>
        public unsafe PatternMatchingResult Run4BytePointerZSAD(Native.ExclusiveNativeBuffer liveImage)
        {
            //	local copies of object variables, small performance gain
            int paLeft = patternArea.Left;
            int paTop = patternArea.Top;
            int paWidth = patternArea.Width;
            int paHeight = patternArea.Height;
            // Pixel count of the pattern, used to divide the live channel sums into means at each
            // shift.
            long paArea = paWidth * paHeight;
            int soLeft = searchOffsetLeft;
            int soTop = searchOffsetTop;
            int soBottom = searchOffsetBottom;
            int soRight = searchOffsetRight;
            int ttStride = templateImage.Stride;
            int liStride = liveImage.Stride;

            int mad;

            //	calculates max possible MAD (Mean of Absolute Difference) value for normalization
            int maxMAD = patternArea.Width * patternArea.Height * 3 * 255;
            int minMAD = maxMAD;

            int bestX = 0;
            int bestY = 0;

            //	the mean of the template pattern
            int[] ttAverage = templateAverage;

            // Stride is in bytes, and dividing by 4 turns it into a row step counted in 4-byte
            // pixels for the int pointers.
            int ttStep = ttStride / 4;
            int liStep = liStride / 4;

            //	temporary variables
            int tmp1 = ttStep - patternArea.Width;
            // Pixels to skip from the end of one pattern row to the start of the next. With a live
            // stride of 400 bytes (100 pixels) and a pattern width of 20, the skip is 80.
            int tmp2 = liStep - patternArea.Width;

            //	template memory
            int* ttPtr = ((int*)templateImage.MemoryPtr) + (patternArea.Left) + patternArea.Top * ttStep;
            int* liPtr = (int*)liveImage.MemoryPtr;

            int* tmpPtr, pPtr;

            //	goes through possible matching positions
            for (int shiftY = soTop; shiftY <= soBottom; shiftY++)
            {
                for (int shiftX = soLeft; shiftX <= soRight; shiftX++)
                {
                    // The live window sits at the pattern position plus the shift, read with the
                    // live stride. The clamps only checked the template size, so the live image
                    // must cover the same coordinates.
                    tmpPtr = liPtr + (shiftY + paTop) * liStep + (shiftX + paLeft);

                    // First pass: sums each channel of the live window to get its mean at this
                    // shift. The sums are long so large windows cannot wrap.
                    long[] average = new long[3];

                    for (int shiftYY = 0; shiftYY < paHeight; shiftYY++)
                    {
                        for (int shiftXX = 0; shiftXX < paWidth; shiftXX++)
                        {
                            average[0] += Math.Abs((*tmpPtr) & 0xFF);
                            average[1] += Math.Abs((*tmpPtr >> 8) & 0xFF);
                            average[2] += Math.Abs((*tmpPtr >> 16) & 0xFF);
                            tmpPtr++;
                        }
                        tmpPtr += tmp2;
                    }

                    // The live means are integer-truncated, like the template means, so both sides
                    // lose the same precision.
                    int[] liAverage = new int[3] {(int) (average[0] / paArea), (int) (average[1] / paArea), (int) (average[2] / paArea)};

                    //	mean absolute difference
                    pPtr = ttPtr;
                    tmpPtr = liPtr + (shiftY + paTop) * liStep + (shiftX + paLeft);

                    mad = 0;
                    for (int shiftYY = 0; shiftYY < paHeight; shiftYY++)
                    {
                        for (int shiftXX = 0; shiftXX < paWidth; shiftXX++)
                        {
                            // Compares each channel with its window mean removed, so a uniform
                            // brightness change cancels out: a live window that equals the
                            // template plus 10 on every channel scores 0 and yields quality 1.
                            mad += Math.Abs((*pPtr & 0xFF) - ttAverage[0] - ((*tmpPtr) & 0xFF) + liAverage[0]);
                            mad += Math.Abs(((*pPtr >> 8) & 0xFF) - ttAverage[1] - ((*tmpPtr >> 8) & 0xFF) + liAverage[1]);
                            mad += Math.Abs(((*pPtr >> 16) & 0xFF) - ttAverage[2] - ((*tmpPtr >> 16) & 0xFF) + liAverage[2]);
                            pPtr++;
                            tmpPtr++;
                        }
                        pPtr += tmp1;
                        tmpPtr += tmp2;
                    }
                    // The strict comparison keeps the first of equal scores, scanning top row
                    // first and left to right within a row. A shift whose score equals the maximum
                    // never replaces the initial (0,0).
                    if (mad < minMAD)
                    {
                        bestX = shiftX;
                        bestY = shiftY;
                        minMAD = mad;
                    }
                }
            }

            // Quality is 1 for a perfect match and falls toward 0. A best score of 7650 on the
            // 76500 maximum gives 0.9.
            return new PatternMatchingResult(bestX, bestY, 1.0 - (double)minMAD / (double)maxMAD);
        }

        /// <summary>
        /// Performs pattern search based on TemplateDomain and SearchPosition definitions.
        /// </summary>
        public unsafe PatternMatchingResult Run4BytePointerSAD(Native.ExclusiveNativeBuffer liveImage)
        {
            //	local copies of object variables, small performance gain
            int paLeft = patternArea.Left;
            int paTop = patternArea.Top;
            int paWidth = patternArea.Width;
            int paHeight = patternArea.Height;
            int soLeft = searchOffsetLeft;
            int soTop = searchOffsetTop;
            int soBottom = searchOffsetBottom;
            int soRight = searchOffsetRight;
            int ttStride = templateImage.Stride;
            int liStride = liveImage.Stride;

            int liSad;

            //	calculates max possible SAD (Sum of Absolute Difference) value for normalization
            int maxSAD = patternArea.Width * patternArea.Height * 3 * 255;
            // Starting at the maximum means any shift with a smaller score becomes the first
            // candidate.
            int minSAD = maxSAD;

            int bestX = 0;
            int bestY = 0;

            int ttStep = ttStride / 4;
            int liStep = liStride / 4;

            //	temporary variables
            int tmp1 = ttStep - patternArea.Width;
            // Row skips in pixels for the template and the live image, since the two may have
            // different strides.
            int tmp2 = liStep - patternArea.Width;

            //	template memory
            int* ttPtr = ((int*)templateImage.MemoryPtr) + (patternArea.Left) + patternArea.Top * ttStep;
            int* liPtr = (int*)liveImage.MemoryPtr;

            int* tmpPtr, pPtr;

            //	goes through possible matching positions
            for (int shiftY = soTop; shiftY <= soBottom; shiftY++)
            {
                for (int shiftX = soLeft; shiftX <= soRight; shiftX++)
                {
                    pPtr = ttPtr;
                    // The template pointer restarts at the pattern's top-left for every shift,
                    // while the live pointer moves with the shift.
                    tmpPtr = liPtr + (shiftY + paTop) * liStep + (shiftX + paLeft);

                    //	sum of absolute difference
                    liSad = 0;
                    for (int shiftYY = 0; shiftYY < paHeight; shiftYY++)
                    {
                        for (int shiftXX = 0; shiftXX < paWidth; shiftXX++)
                        {
                            // Masks bytes 0, 1 and 2 out of the packed pixel and ignores byte 3,
                            // matching the three bytes the byte-pointer scan reads.
                            liSad += Math.Abs((*pPtr & 0xFF) - ((*tmpPtr) & 0xFF));
                            liSad += Math.Abs(((*pPtr >> 8) & 0xFF) - ((*tmpPtr >> 8) & 0xFF));
                            liSad += Math.Abs(((*pPtr >> 16) & 0xFF) - ((*tmpPtr >> 16) & 0xFF));
                            pPtr++;
                            tmpPtr++;
                        }
                        pPtr += tmp1;
                        tmpPtr += tmp2;
                    }
                    // Same tie rule as the zero-mean scan: the earliest shift in row-major order
                    // wins among equal sums.
                    if (liSad < minSAD)
                    {
                        bestX = shiftX;
                        bestY = shiftY;
                        minSAD = liSad;
                    }
                }
            }

            // With no shift below the maximum, the result is shift (0,0) with quality 0, which
            // PatternMatchingResult reports as failed.
            return new PatternMatchingResult(bestX, bestY, 1.0 - (double)minSAD / (double)maxSAD);
        }

        /// <summary>
        /// Performs pattern search based on TemplateDomain and SearchPosition definitions.
        /// </summary>
        public unsafe PatternMatchingResult Run1BytePointerSAD(Native.ExclusiveNativeBuffer liveImage)
        {
            //	local variables copies, small performance gain
            int paLeft = patternArea.Left;
            int paTop = patternArea.Top;
            int paWidth = patternArea.Width;
            int paHeight = patternArea.Height;
            int soLeft = searchOffsetLeft;
            int soTop = searchOffsetTop;
            int soBottom = searchOffsetBottom;
            int soRight = searchOffsetRight;
            int ttStride = templateImage.Stride;
            int liStride = liveImage.Stride;

            int liSad;

            //	computes max possible SAD
            int maxSad = patternArea.Width * patternArea.Height * 3 * 255;
            int minSad = maxSad;

            int bestX = 0;
            int bestY = 0;

            // The byte scan works in byte offsets, so the row skip is the stride minus 4 bytes per
            // pattern pixel.
            int tmp1 = (templateImage.Stride - patternArea.Width * 4);
            int tmp2 = liveImage.Stride - patternArea.Width * 4;


            // Starts at the pattern's top-left byte: 4 bytes per column plus a full stride per
            // row.
            byte* ttPtr = (byte*)templateImage.MemoryPtr + paLeft * 4 + paTop * ttStride;
            byte* liPtr = (byte*)liveImage.MemoryPtr;
            byte* pTtPtr;
            byte* pLiPtr;

            //	for all possible shifts
            for (int shiftY = soTop; shiftY <= soBottom; shiftY++)
            {
                for (int shiftX = soLeft; shiftX <= soRight; shiftX++)
                {
                    pTtPtr = ttPtr;
                    // The shift is scaled by 4 for columns and by the live stride for rows, so it
                    // lands on the same pixel as in the int-pointer scans.
                    pLiPtr = liPtr + (shiftY + paTop) * liStride + (shiftX + paLeft) * 4;

                    //	computes sad in shifted positions
                    liSad = 0;
                    for (int shiftYY = 0; shiftYY < paHeight; shiftYY++)
                    {
                        for (int shiftXX = 0; shiftXX < paWidth; shiftXX++)
                        {
                            // Indices 0 to 2 are the same three bytes the int scans mask out, and
                            // byte 3 is skipped by the 4-byte step.
                            liSad += Math.Abs(pTtPtr[0] - pLiPtr[0]);
                            liSad += Math.Abs(pTtPtr[1] - pLiPtr[1]);
                            liSad += Math.Abs(pTtPtr[2] - pLiPtr[2]);
                            pTtPtr += 4;
                            pLiPtr += 4;
                        }
                        pTtPtr += tmp1;
                        pLiPtr += tmp2;
                    }
                    if (liSad < minSad)
                    {
                        bestX = shiftX;
                        bestY = shiftY;
                        minSad = liSad;
                    }
                }
            }

            return new PatternMatchingResult(bestX, bestY, 1.0 - (double)minSad / (double)maxSad);
        }

        /// <summary>
        /// Returns the truncated mean of bytes 0, 1 and 2 over the region, walking 4-byte pixels
        /// row by row with the stride converted to pixels.
        /// </summary>
        protected static unsafe int[] GetAverage(Native.ExclusiveNativeBuffer image, Rectangle roi)
        {
            // A zero-width or zero-height region makes this zero, and the divisions in the return
            // throw.
            long area = roi.Width * roi.Height;
            int step = image.Stride / 4;
            long[] sum = new long[3];

            int tmp = step - roi.Width;
            int* ptr = ((int*)image.MemoryPtr) + (roi.Left) + roi.Top * step;

            for (int iiY = 0; iiY < roi.Height; iiY++)
            {
                for (int iiX = 0; iiX < roi.Width; iiX++)
                {
                    sum[0] += Math.Abs((*ptr) & 0xFF);
                    sum[1] += Math.Abs((*ptr >> 8) & 0xFF);
                    sum[2] += Math.Abs((*ptr >> 16) & 0xFF);
                    ptr++;
                }
                ptr += tmp;
            }

            // Integer division truncates each mean: channel sums of 1000 over 3 pixels give 333.
            return new int[] {(int) (sum[0] / area), (int) (sum[1] / area), (int) (sum[2] / area)};
        }
    }
}
