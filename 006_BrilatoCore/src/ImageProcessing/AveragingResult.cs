using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
    public class AveragingResult
    {
        public int MaximumDifferenceAbsolute { get; set; }
        public Point BestGridElement { get; set; }
        public Rectangle BestMatchingArea { get; set; }
        /// <summary>
        /// Offset of the first grid element in pixels. Unused pixels are split between left/right
        /// and top/bottom.
        /// </summary>
        public Point GridOffset { get; set; } // The offset where the next added elements starts. All unused pixels are split between left/right and top/bottom
        /// <summary>
        /// -1 marks a gray result, and 0..2 is the RGB channel chosen in Execute.
        /// </summary>
        public int ColorIndex { get; set; } = -1;
    }
}
