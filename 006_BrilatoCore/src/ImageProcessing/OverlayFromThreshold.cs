/*
 * Blends coloured overlay markings from a 32-bit pixel map onto a source image and writes 32-bit
 * pixels to the target. Each ROI pixel is classified by its pixel map value. Values between the
 * opaque marker and the erased value are copied as they are. The erased value, values above the
 * overlay range, and positions outside the image copy the source pixel. All other values are
 * blended with an overlay colour chosen by the value's low two bits, and 0 is written to the
 * result image at that pixel. PixelMap, ResultImagePointer and OverlayColors must be set before
 * Execute.
 */
namespace Brilato.Core.ImageProcessing
{
    using System.Drawing;

    public class OverlayFromThreshold : ImageTask
    {
        /// <summary>
        /// Pixel map values that Execute tests with greater-than and less-than, so the order of
        /// these constants decides which branch a value takes.
        /// </summary>
        public const uint PixelMapColorErased = uint.MaxValue;
        public const uint PixelMapColorOverlay1 = 0xFF00FFF2;
        public const uint PixelMapColorOverlay2 = 0xFFFF00F1;
        public const uint PixelMapColorOverlay3 = 0xFFFFFF00;
        public const uint PixelMapColorOverlay1Opaque = 0xFFFFFFF0;

        /// <summary>
        /// Scales how strongly the overlay colour covers the source; at intensity 0 the opaqueness
        /// equals this value.
        /// </summary>
        public double OverlayOpaqueness { get; set; } = 1.0;

        public OverlayFromThreshold(Color[] overlayColors, byte pixelMapOverlayIntensity, double overlayOpaqueness)
        {
            OverlayColors = overlayColors;
            OverlayOpaqueness = overlayOpaqueness;
            PixelMapOverlayIntensity = pixelMapOverlayIntensity;
        }

        public nint PixelMap { get; set; }

        public nint ResultImagePointer { get; set; }

        public Color[] OverlayColors { get; set; }

        /// <summary>
        /// Intensity used for every blended value except the opaque marker, which uses 0; a higher
        /// intensity lowers the opaqueness.
        /// </summary>
        public byte PixelMapOverlayIntensity { get; set; }

        /// <summary>
        /// Its fractional parts are dropped when it is added to SourceImageOffset.
        /// </summary>
        public System.Windows.Point PixelMapOffset { get; set; }

        public Point SourceImageOffset { get; set; }

        public Size TargetImageSize { get; set; }

        public override unsafe void Execute(nint sourceImagePointer, nint targetImagePointer, int stride, int width, int height)
        {
            // An unset TargetImageSize falls back to the source size, so target rows are then
            // width pixels apart.
            if (TargetImageSize == default)
            {
                TargetImageSize = new Size(width, height);
            }

            // When stride exceeds width by less than 4, the source is read as one byte per pixel;
            // otherwise it is read as one 32-bit value per pixel.
            bool isRgb = stride - width < 4;
            int strideRgb = width;
            // Byte stride of the one-byte images: the source in the first case, and the result
            // image in both cases.
            int strideGray = isRgb ? stride : GetStrideGrayFromWidth(width);

            ExecutionInfo target = GetExecutionInfo(width, height);
            ExecutionInfo pixelMap = GetExecutionInfo(width, height);
            Point source = SourceImageOffset;
            // The pixel map position aligned with the source offset; adding it to y and x gives
            // the coordinates checked against the image bounds.
            Point pixelCenter = new Point(SourceImageOffset.X + (int)PixelMapOffset.X, SourceImageOffset.Y + (int)PixelMapOffset.Y);

            int rowLength = isRgb ? stride : width;

            int targetWidth = TargetImageSize.Width;

            // Element index of the source offset: SourceImageOffset (3,2) with a row length of 100
            // gives 203.
            int startIndexSource = source.Y * rowLength + source.X;
            int startIndexMap = pixelCenter.Y * strideRgb + pixelCenter.X;

            bool patternEffect = false;

            Rectangle roi = Roi!.Value;

            uint* targetRowPtr = (uint*)target.GetStartPointer((int*)targetImagePointer, targetWidth);
            // The pixel map pointer is also moved to pixelCenter, counted in 32-bit values with
            // rows width values apart.
            uint* pixelMapRowPtr = (uint*)(target.GetStartPointer((int*)PixelMap, strideRgb) + startIndexMap);
            byte* resultRowPtr = pixelMap.GetStartPointer((byte*)ResultImagePointer, strideGray) + startIndexSource;

            // The highest of the three overlay constants; pixel map values above it, other than
            // the opaque marker, are not blended.
            uint maxOverlayColor = System.Math.Max(PixelMapColorOverlay1, System.Math.Max(PixelMapColorOverlay2, PixelMapColorOverlay3));

            if (isRgb)
            {
                byte* sourceRowPtr = pixelMap.GetStartPointer((byte*)sourceImagePointer, strideGray) + startIndexSource;
                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    int y2 = y + pixelCenter.Y;

                    // A row outside the image marks every pixel in it as outside, and the map
                    // pointer is reset to the map base for that row.
                    patternEffect = y2 < 0 || y2 >= height;
                    byte* sourcePixelPtr = sourceRowPtr;
                    byte* resultPixelPtr = resultRowPtr;
                    uint* pixelMapPixelPtr = patternEffect ? (uint*)PixelMap : pixelMapRowPtr;
                    uint* targetPixelPtr = targetRowPtr;
                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        bool outside = patternEffect;
                        // The top byte starts set; channel bytes are added at shifts 16, 8 and 0,
                        // so they never reach it.
                        uint touchWall = 0xFF000000;

                        int x2 = x + pixelCenter.X;
                        if (x2 < 0 || x2 >= width)
                        {
                            // A column outside the image only affects the current pixel.
                            outside = true;
                        }

                        byte color = *sourcePixelPtr;
                        uint pixelMapColor = *pixelMapPixelPtr;
                        // Values above the opaque marker and below the erased value are written
                        // unchanged, but only for positions inside the image.
                        if (pixelMapColor > PixelMapColorOverlay1Opaque && pixelMapColor < PixelMapColorErased && outside == false)
                        {
                            touchWall |= pixelMapColor;
                        }
                        else if (outside || (pixelMapColor != PixelMapColorOverlay1Opaque && (pixelMapColor == PixelMapColorErased || pixelMapColor > maxOverlayColor)))
                        {
                            // The single gray byte is copied into all three channels.
                            touchWall += (uint)color << 16;
                            touchWall += (uint)color << 8;
                            touchWall += color;
                        }
                        else
                        {
                            byte intensity = 0;
                            // Defaults used when the low bits index no colour: the first overlay
                            // colour and intensity 0. OverlayColors therefore needs at least one
                            // entry, since index 0 is read here.
                            Color c = OverlayColors[0];
                            *resultPixelPtr = 0;
                            DeterminePixelColorAndIntensity(pixelMapColor, ref intensity, ref c);
                            DeterminePixelOpaqueness(intensity, out double opaqueness, out double transparency);
                            touchWall += (uint)CalculateOverlayPixel(c.R, color, opaqueness, transparency) << 16;
                            touchWall += (uint)CalculateOverlayPixel(c.G, color, opaqueness, transparency) << 8;
                            touchWall += CalculateOverlayPixel(c.B, color, opaqueness, transparency);
                        }

                        *targetPixelPtr = touchWall;

                        sourcePixelPtr++;
                        resultPixelPtr++;
                        pixelMapPixelPtr++;
                        targetPixelPtr++;
                    }

                    // Source and result rows advance by the byte stride, the pixel map by width
                    // values, and the target by the target width.
                    sourceRowPtr += strideGray;
                    resultRowPtr += strideGray;
                    pixelMapRowPtr += strideRgb;
                    targetRowPtr += targetWidth;
                }
            }
            else
            {
                // In the 32-bit case, the source row pointer uses width as its row length, counted
                // in values.
                uint* sourceRowPtr = (uint*)(target.GetStartPointer((int*)sourceImagePointer, strideRgb) + (source.Y * rowLength) + source.X);

                for (int y = roi.Top; y < roi.Bottom; y++)
                {
                    int y2 = y + pixelCenter.Y;

                    patternEffect = y2 < 0 || y2 >= height;
                    uint* sourcePixelPtr = sourceRowPtr;
                    byte* resultPixelPtr = resultRowPtr;
                    uint* pixelMapPixelPtr = patternEffect ? (uint*)PixelMap : pixelMapRowPtr;
                    uint* targetPixelPtr = targetRowPtr;
                    for (int x = roi.Left; x < roi.Right; x++)
                    {
                        bool outside = patternEffect;
                        uint touchWall = 0xFF000000;

                        int x2 = x + pixelCenter.X;
                        byte r = (byte)(*sourcePixelPtr >> 16);
                        byte g = (byte)(*sourcePixelPtr >> 8);
                        byte b = (byte)*sourcePixelPtr;
                        // Keeps this value when the column is outside, so no map value is read at
                        // that position.
                        uint pixelMapColor = 0xFF000000;

                        if (x2 < 0 || x2 >= width)
                        {
                            outside = true;
                        }
                        else
                        {
                            pixelMapColor = *pixelMapPixelPtr;
                        }

                        if (pixelMapColor > PixelMapColorOverlay1Opaque && pixelMapColor < PixelMapColorErased && outside == false)
                        {
                            touchWall |= pixelMapColor;
                        }
                        else if (outside || (pixelMapColor != PixelMapColorOverlay1Opaque && (pixelMapColor == PixelMapColorErased || pixelMapColor > maxOverlayColor)))
                        {
                            // Copies the whole source value, including its top byte.
                            touchWall = *sourcePixelPtr;
                        }
                        else
                        {
                            byte intensity = 0;
                            Color c = OverlayColors[0];
                            *resultPixelPtr = 0;
                            DeterminePixelColorAndIntensity(pixelMapColor, ref intensity, ref c);
                            DeterminePixelOpaqueness(intensity, out double opaqueness, out double transparency);
                            touchWall += (uint)ImageTask.CalculateOverlayPixel(c.R, r, opaqueness, transparency) << 16;
                            touchWall += (uint)ImageTask.CalculateOverlayPixel(c.G, g, opaqueness, transparency) << 8;
                            touchWall += ImageTask.CalculateOverlayPixel(c.B, b, opaqueness, transparency);
                        }

                        *targetPixelPtr = touchWall;

                        sourcePixelPtr++;
                        resultPixelPtr++;
                        pixelMapPixelPtr++;
                        targetPixelPtr++;
                    }

                    sourceRowPtr += strideRgb;
                    resultRowPtr += strideGray;
                    pixelMapRowPtr += strideRgb;
                    targetRowPtr += targetWidth;
                }
            }
        }

        private void DeterminePixelColorAndIntensity(uint pixelColorMap, ref byte intensity, ref Color color)
        {
            // Shifting the unsigned value left and then right by 30 keeps only its low two bits,
            // giving an index from 0 to 3. With three colours, index 3 leaves the caller's
            // defaults in place.
            int arrayIndex = (int)((pixelColorMap << 30) >> 30);
            if (arrayIndex >= 0 && arrayIndex < OverlayColors.Length)
            {
                color = OverlayColors[arrayIndex];
                intensity = pixelColorMap == PixelMapColorOverlay1Opaque ? (byte)0 : PixelMapOverlayIntensity;
                return;
            }

            // The opaque marker forces intensity 0, also when its index is outside the colour
            // array.
            if (pixelColorMap == PixelMapColorOverlay1Opaque)
            {
                intensity = 0;
            }
        }

        private void DeterminePixelOpaqueness(byte intensity, out double opaqueness, out double transparency)
        {
            // Example: OverlayOpaqueness 0.5 and intensity 51 give 0.5 * 204 / 255 = 0.4, so
            // transparency is 0.6; intensity 255 gives opaqueness 0 and transparency 1.
            opaqueness = System.Math.Min(255, OverlayOpaqueness * ((255 - intensity) / 255.0));
            transparency = 1.0 - opaqueness;
        }
    }
}
