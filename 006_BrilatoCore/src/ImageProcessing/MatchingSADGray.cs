/*
 * Gray-scale counterpart of the colour matcher. It slides the pattern over every position where
 * the pattern fits wholly inside SearchArea, sums the absolute byte differences, and passes the
 * lowest sum to FillResult. Pattern rows are stride bytes apart; target rows use the gray stride
 * derived from TargetImageSize.Width.
 */
namespace Brilato.Core.ImageProcessing
{
    using System.Drawing;

    public class MatchingSADGray : MatchingTask
    {
        public MatchingSADGray(int searchWidth, int searchHeight, Rectangle roi, Size targetImageSize, Point targetImageOffset = default) : base(searchWidth, searchHeight, roi, targetImageSize, targetImageOffset)
        {
        }

        public MatchingSADGray(Rectangle searchArea, Rectangle roi, Size targetImageSize, Point targetImageOffset = default) : base(searchArea, roi, targetImageSize, targetImageOffset)
        {
        }

        public override unsafe void Execute(nint patternPointer, nint searchPointer, int stride, int width, int height)
        {
            Rectangle roi = Roi!.Value;
            Rectangle search = SearchArea;
            int strideP = stride;
            int width2 = TargetImageSize.Width;
            int strideP2 = GetStrideGrayFromWidth(width2);

            long resultSum;
            // The largest possible sum, 255 per pattern pixel; it serves as both the starting
            // minimum and the quality denominator.
            long worstCase = roi.Width * roi.Height * 255;
            long minConcentrationSum = worstCase;
            int minPointX = 0;
            int minPointY = 0;

            int remainingOffset = strideP - roi.Width;
            int remainingOffsetP = strideP2 - roi.Width;

            byte* patternRowPtr = GetSourcePointerGray(patternPointer, strideP);

            // Candidate rows stop a pattern height before the bottom of the search area so the
            // pattern always fits; the last fitting row is included.
            for (int yP = search.Bottom - roi.Height, yPI = search.Top; yPI <= yP; yPI++)
            {
                // Only the row is placed in TargetStartLocation; the column xPI is added to the
                // row pointer below.
                targetStartLocation = new Point(0, yPI);
                byte* searchRowPtr = GetTargetPointerGray(searchPointer, strideP2);

                // Columns are inclusive like rows: Left 10, Right 50 and a pattern width of 20
                // give candidates 10 to 30, 21 in all. No clipping is needed, because the
                // constructor already limits SearchArea to the target image.
                for (int xP = search.Right - roi.Width, xPI = search.Left; xPI <= xP; xPI++)
                {
                    byte* pattern = patternRowPtr;
                    byte* search1 = searchRowPtr + xPI;

                    resultSum = 0;
                    int rowCount = roi.Height;
                    for (int row = 0; row < rowCount; row++)
                    {
                        int colCount = roi.Width;
                        for (int col = 0; col < colCount; col++)
                        {
                            // The branch adds the absolute difference without calling Math.Abs.
                            int d = *pattern - *search1;
                            if (d < 0)
                            {
                                resultSum -= d;
                            }
                            else
                            {
                                resultSum += d;
                            }

                            pattern++;
                            search1++;
                        }

                        // Moves each pointer from the end of the compared columns to the start of
                        // the next row, each in its own image.
                        pattern += remainingOffset;
                        search1 += remainingOffsetP;
                    }

                    // Strict less-than keeps the first candidate in row order when sums tie.
                    if (resultSum < minConcentrationSum)
                    {
                        minPointX = xPI;
                        minPointY = yPI;
                        minConcentrationSum = resultSum;
                    }
                }
            }

            FillResult(minPointX, minPointY, minConcentrationSum, worstCase);
        }
    }
}
