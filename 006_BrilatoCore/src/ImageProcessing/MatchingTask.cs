/*
 * Base class for the matchers. It builds the search rectangle and clips it to the search image,
 * records where the pattern sits in that image, and turns the best position found into a relative
 * offset and a quality.
 */
namespace Brilato.Core.ImageProcessing
{
    using System;
    using System.Drawing;

    public abstract class MatchingTask : ImageTranslateTask
    {
        protected Point targetStartLocation { get; set; }

        private MatchingResult result;

        /// <summary>
        /// Grows the pattern area by the search margin on each side: pattern (100,50,40x30) with
        /// offset (0,0) and margins 10 and 5 gives a search area at (90,45), 60 by 40 in size.
        /// </summary>
        public MatchingTask(int searchWidth, int searchHeight, Rectangle patternArea, Size searchImageSize, Point patternOffsetInSearchImage) : this(new Rectangle(patternOffsetInSearchImage.X + patternArea.Left - searchWidth,
            patternOffsetInSearchImage.Y + patternArea.Top - searchHeight,
            patternArea.Width + 2 * searchWidth,
            patternArea.Height + 2 * searchHeight),
            patternArea, searchImageSize, patternOffsetInSearchImage)
        {
        }

        public MatchingTask(Rectangle searchArea, Rectangle patternArea, Size searchImageSize, Point patternImageOffset)
        {
            Roi = patternArea;

            // Clips the search area to the search image, so it starts at zero or later and ends
            // within the image size.
            SearchArea = Rectangle.FromLTRB(
                Math.Max(0, searchArea.Left),
                Math.Max(0, searchArea.Top),
                Math.Min(searchImageSize.Width, searchArea.Right),
                Math.Min(searchImageSize.Height, searchArea.Bottom));

            TargetImageSize = searchImageSize;

            TargetImageOffset = new Point(patternArea.Left + patternImageOffset.X, patternArea.Top + patternImageOffset.Y);
        }

        protected override Point TargetStartLocation => targetStartLocation;

        public Rectangle SearchArea { get; protected set; }

        public MatchingResult Result => result;

        public void FillResult(int bestX, int bestY, long bestSum, long worstCase)
        {
            // Offsets are measured from the pattern's own place: a best position of (92,47)
            // against (100,50) gives (-8,-3). Quality is 1 for a zero sum and 0 at worstCase.
            result.OffsetX = bestX - TargetImageOffset.X;
            result.OffsetY = bestY - TargetImageOffset.Y;
            result.Quality = 1.0 - (double)bestSum / worstCase;
        }
    }
}
