#region

using System;
using System.Drawing;
using JalbeNix.Vision.Contracts;

#endregion

namespace JalbeNix.MV.BlueFox
{
    /// <summary>
    /// Calculates an AOI for the BlueFox camera.
    /// </summary>
    internal class BluefoxAoiCalculator : AoiCalculator
    {
        public BluefoxAoiCalculator(ICameraSettings settings) : base(settings)
        {
        }

        internal IAoiSettings AoiSettings => settings.AoiSettings;

        private int NumberOfExtraLinesBottom => AoiSettings.ExpansionSize - AoiSettings.StartOffset;

        public override Rectangle Calculate(int desiredHeight, int verticalOffset, out int numberOfLinesToSkip) =>
            CalculateCore(desiredHeight, verticalOffset, out numberOfLinesToSkip);

        protected Rectangle CalculateCore(int desiredHeight, int verticalOffset, out int numberOfLinesToSkip)
        {
            // With mirroring done on the camera the image is flipped vertically, so the offset
            // must point the other way on the sensor.
            if (settings.ApplyMirroringOnCamera && settings.MirrorUpDown)
            {
                verticalOffset = -verticalOffset;
            }

            var startPositionAoi = (settings.SensorSize.Height - desiredHeight) / 2 + verticalOffset; // line to read from the device (start of the AOI).
            // Rounds down to a multiple of 4, e.g. 1023 becomes 1020, since the read start has to
            // fall on a 4-line boundary.
            var startStripeAoi = startPositionAoi >> 2 << 2; // skip lines required to start at the configured start row (special BlueFox Camera requirement).
            // At least StartOffset lines are read ahead of the wanted row, even if rounding
            // already gives fewer.
            var startOffset = Math.Max(startPositionAoi - startStripeAoi, AoiSettings.StartOffset); // offsets for Bluefox minimum line (= StartOffset) to read.

            // Clamped at 0 so that a window near the top never starts above the sensor, then
            // rounded down to a multiple of 4.
            var startHeightAoi = Math.Max(0, startPositionAoi - startOffset) >> 2 << 2; // the safe read request start row (which is minimum 4 lines before the 'StartOffset').
            numberOfLinesToSkip = startPositionAoi - startHeightAoi; // lines to skip.

            var heightAoi = desiredHeight + numberOfLinesToSkip; // total read request height.

            var expandBottom = NumberOfExtraLinesBottom;
            // Grows the height until it is a multiple of 4 and at least 16 and all extra bottom
            // lines are used, but stops at the sensor's bottom edge, so the height can still break
            // these rules there.
            while ((heightAoi % 4 != 0 || heightAoi < 16 || expandBottom > 0) &&
                   startHeightAoi + heightAoi < settings.SensorSize.Height)
            {
                expandBottom--; // read 'StartOffset' lines less and thus expand the bottom edge.
                heightAoi++; // read more lines at the bottom!
            }

            // When mirroring is done in software the image is flipped afterwards, so the lines to
            // skip are counted from the other end, that is the extra lines read below the wanted
            // area.
            if (!settings.ApplyMirroringOnCamera && settings.MirrorUpDown)
            {
                numberOfLinesToSkip = heightAoi - desiredHeight - numberOfLinesToSkip;
            }

            return new Rectangle(0, startHeightAoi, settings.SensorSize.Width, heightAoi);
        }
    }
}
