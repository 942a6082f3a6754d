namespace Brilato.Core.ImageProcessing
{
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// Check each pixel for position within a given set of rectangles and fill a specified color into the pixel if it is inside any.
    /// This way the color in these areas is filled - "pseudocoloring" an image.
    /// </summary>
    public class RectanglesToGray : ImageTask
    {
        private List<Rectangle> rectangles;

        /// <summary>
        /// Returns <see cref="rectangles"/>.
        /// </summary>
        public List<Rectangle> GetRectangles()
        {
            return rectangles;
        }

        /// <summary>
        /// Sets <see cref="rectangles"/>.
        /// </summary>
        public void SetRectangles(List<Rectangle> value)
        {
            rectangles = value;
        }

        /// <summary>
        /// Gets or sets the color that is used when filling out the areas.
        /// </summary>
        public byte ColorToSet { get; set; }

        public IAssignOperator<byte> AssignOperator { get; set; } = new AssignEqualsByte();

        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            // Uses the partition region from the execution info rather than Roi directly.
            ExecutionInfo info = GetExecutionInfo(width, height);
            System.Drawing.Rectangle roi = info.Roi;

            // One byte per pixel, with rows advanced by stride.
            byte* rowStart = (byte*)sourceImagePointer + System.Math.Max(0, roi.X) + (System.Math.Max(0, roi.Y) * stride);
            byte* pixelPtr;

            IAssignOperator<byte> assignOperator = AssignOperator;
            byte colorToSetDw = ColorToSet;

            int top = System.Math.Max(0, roi.Top);
            int bottom = System.Math.Min(roi.Bottom, height);
            int left = System.Math.Max(0, roi.Left);
            int right = System.Math.Min(roi.Right, width);

            for (int y = top; y < bottom; y++)
            {
                pixelPtr = rowStart;
                for (int x = left; x < right; x++)
                {
                    // Rectangles are tested in list order and the first one that contains the
                    // pixel ends the search.
                    foreach (Rectangle rect in GetRectangles())
                    {
                        if (rect.Contains(x, y))
                        {
                            assignOperator.Assign(colorToSetDw, pixelPtr);
                            break; // break after first match to make sure a pixel is not filled multiple times
                        }
                    }

                    pixelPtr++;
                }

                // Edits the source buffer; the target buffer is left untouched.
                rowStart += stride;
            }
        }
    }
}
