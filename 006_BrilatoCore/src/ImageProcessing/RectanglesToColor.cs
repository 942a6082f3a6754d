namespace Brilato.Core.ImageProcessing
{
    using System.Collections.Generic;
    using System.Drawing;

    /// <summary>
    /// Check each pixel for position within a given set of rectangles and fill a specified color into the pixel if it is inside any.
    /// This way the color in these areas is filled - "pseudocoloring" an image.
    /// </summary>
    public class RectanglesToColor : ImageTask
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
        public Color ColorToSet { get; set; }

        /// <summary>
        /// Decides how the colour is written; by default the pixel is simply overwritten.
        /// </summary>
        public IAssignOperator<uint> AssignOperator { get; set; } = new AssignEqualsUint();

        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            // The source is addressed in 32-bit pixels, so the row length is the width and stride
            // is not used.
            int rowLength = width;

            System.Drawing.Rectangle roi = Roi!.Value;

            // The start pointer is built from the clipped region origin, so it matches the clipped
            // left and top bounds.
            uint* rowStart = (uint*)((int*)sourceImagePointer + System.Math.Max(0, roi.X) + (System.Math.Max(0, roi.Y) * rowLength));
            uint* pixelPtr;

            IAssignOperator<uint> assignOperator = AssignOperator;
            // Packs the colour as ARGB so alpha is written together with RGB.
            uint colorToSetDw = (uint)ColorToSet.ToArgb();

            int top = System.Math.Max(0, roi.Top);
            int bottom = System.Math.Min(roi.Bottom, height);
            int left = System.Math.Max(0, roi.Left);
            int right = System.Math.Min(roi.Right, width);

            for (int y = top; y < bottom; y++)
            {
                pixelPtr = rowStart;
                for (int x = left; x < right; x++)
                {
                    // Every pixel checks the whole list, so cost grows with pixels times
                    // rectangles; a null list throws.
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

                // The pixels are changed in the source buffer; the target pointer is not used.
                rowStart += rowLength;
            }
        }
    }
}
