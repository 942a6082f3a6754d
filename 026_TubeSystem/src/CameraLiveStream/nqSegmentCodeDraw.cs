namespace TubeSystem.CameraLiveStream
{
    /// <summary>
    /// Where and how a number is stamped into the first camera stripe as seven-segment digits:
    /// top-left corner in pixels, number of digits and the pixels between them.
    /// </summary>
    public class nqSegmentCodeDraw
    {
        public bool isEnabled;
        public int xPosition;
        public int yPosition;
        public int digits;
        public int space;
    }

    /// <summary>Stamps the camera line number.</summary>
    public class nqLineNumberDraw : nqSegmentCodeDraw
    {
        public static nqLineNumberDraw CreateDefault(bool enabled)
        {
            return new nqLineNumberDraw { isEnabled = enabled, xPosition = 8, yPosition = 8, digits = 10, space = 2 };
        }
    }

    /// <summary>Stamps the sync LED code.</summary>
    public class nqSyncLedStateDraw : nqSegmentCodeDraw
    {
        public static nqSyncLedStateDraw CreateDefault(bool enabled)
        {
            return new nqSyncLedStateDraw { isEnabled = enabled, xPosition = 8, yPosition = 8 + nqFastMemoryDraw.DigitHeight + 4, digits = 3, space = 2 };
        }
    }
}
