using System;

namespace AuxiliaryFunctions.Hardware
{
    public static class CameraUtils
    {
        /// <summary>
        /// The sensor window (AOI) a stripe camera reads for a wanted stripe: the stripe is centred
        /// on the sensor and moved by stripeOffset lines; the window starts correctionOffset lines
        /// above it (not above the sensor's first line) and reaches correctionExpansion -
        /// correctionOffset plus hiddenAoiExtensionBottom lines below it (not below the sensor's
        /// last line). Lines above the stripe are skipped when the image is upright, the lines
        /// below it when it is mirrored up-down. The window's first column is the H shift when the
        /// image is mirrored left-right (older IDS drivers), else 0; the V shift does not move the
        /// lines.
        /// </summary>
        public static void ComputeStripeStartAndStripeHeight(bool leftRightMirror, int hShift, bool upDownMirror, int vShift,
            int hiddenAoiExtensionBottom, int sensorHeight, int requestedStripeHeight, int stripeOffset, int correctionOffset,
            int correctionExpansion, out int aoiStartColumn, out int stripeStart, out int aoiStart, out int aoiHeight)
        {
            aoiStartColumn = leftRightMirror ? hShift : 0;
            stripeStart = (sensorHeight - requestedStripeHeight) / 2 + stripeOffset;
            aoiStart = Math.Max(0, stripeStart - correctionOffset);
            var linesBelow = Math.Max(0, correctionExpansion - correctionOffset) + hiddenAoiExtensionBottom;
            aoiHeight = Math.Min(sensorHeight - aoiStart, stripeStart - aoiStart + requestedStripeHeight + linesBelow);
        }
    }
}
