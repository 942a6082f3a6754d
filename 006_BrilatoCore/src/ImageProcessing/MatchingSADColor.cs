/*
 * Finds where a colour pattern from the source image best fits inside the target image, using a
 * sum of absolute differences. Every candidate top-left corner in SearchArea is compared pixel by
 * pixel, and the sum is scaled up when the comparison was clipped. The lowest sum is kept and
 * handed to FillResult, which turns it into an offset and a quality.
 */
namespace Brilato.Core.ImageProcessing
{
    using System.Drawing;

    public class MatchingSADColor : MatchingTask
    {
        public MatchingSADColor(int searchWidth, int searchHeight, Rectangle roi, Size targetImageSize, Point targetImageOffset = default) : base(searchWidth, searchHeight, roi, targetImageSize, targetImageOffset)
        {
        }

        public MatchingSADColor(Rectangle searchArea, Rectangle roi, Size targetImageSize, Point targetImageOffset = default) : base(searchArea, roi, targetImageSize, targetImageOffset)
        {
        }

        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            Rectangle roi = Roi!.Value;
            Rectangle search = SearchArea;
            // Rows are stepped in 32-bit pixels, so the source row length equals the image width.
            int rgbStride = width;
            int width2 = TargetImageSize.Width;

            long resultSum = 0;
            // The largest possible sum, with every pattern pixel differing by 255 in all three
            // channels; it is the starting minimum and the quality denominator.
            long worstCase = roi.Width * roi.Height * 3 * 255;

            long minConcentrationSum = worstCase;
            int minPointX = 0;
            int minPointY = 0;

            int remainingOffset = rgbStride - roi.Width;
            int remainingOffsetP = width2 - roi.Width;

            uint* patternRowPtr = GetSourcePointerColor(sourceImagePointer, rgbStride);

            for (int yP = search.Top; yP < search.Bottom; yP++)
            {
                for (int xP = search.Left; xP < search.Right; xP++)
                {
                    // TargetStartLocation returns this field, so it is set before the target
                    // pointer for this candidate is requested.
                    targetStartLocation = new Point(xP, yP);
                    uint* searchRowPtr = GetTargetPointerColor(targetImagePointer, width2);

                    uint* pattern = patternRowPtr;
                    uint* search2 = searchRowPtr;

                    resultSum = 0;

                    // Clips the rows and columns compared so a candidate near the bottom or the
                    // right does not read past the image.
                    int rowCount = roi.Height - System.Math.Max(0, yP + roi.Height - height);
                    int colCount = roi.Width - System.Math.Max(0, xP + roi.Width - width);
                    for (int row = 0; row < rowCount; row++)
                    {
                        for (int col = 0; col < colCount; col++)
                        {
                            // Each side is first reduced to the sum of its three low bytes and
                            // only then subtracted, so one pixel adds at most 765.
                            resultSum +=
                                System.Math.Abs(
                                    (((int)*pattern & 255) + (((int)*pattern >> 8) & 255) + (((int)*pattern >> 16) & 255)) -
                                    (((int)*search2 & 255) + (((int)*search2 >> 8) & 255) + (((int)*search2 >> 16) & 255)));
                            pattern++;
                            search2++;
                        }

                        // Skips the rest of the row plus any columns cut off by clipping, so the
                        // next row starts at its first compared pixel.
                        pattern += remainingOffset + (roi.Width - colCount);
                        search2 += remainingOffsetP + (roi.Width - colCount);
                    }

                    // Clipped candidates compare fewer pixels, so their sum is scaled up to the
                    // whole pattern; otherwise positions near the edges would win on smaller sums.
                    resultSum = resultSum * roi.Width * roi.Height / (rowCount * colCount);

                    // Strict less-than keeps the first candidate in row order when sums tie. For a
                    // 10 by 10 pattern clipped to 5 columns, a raw sum of 400 becomes 400*100/50 =
                    // 800 before this test. If no candidate beats worstCase, the result stays at
                    // (0,0) with quality 0.
                    if (resultSum < minConcentrationSum)
                    {
                        minPointX = xP;
                        minPointY = yP;
                        minConcentrationSum = resultSum;
                    }
                }
            }

            FillResult(minPointX, minPointY, minConcentrationSum, worstCase);
        }
    }
}
