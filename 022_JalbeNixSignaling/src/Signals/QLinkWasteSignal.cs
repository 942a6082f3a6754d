/*
 * QLink defect signal whose stop position moves WasteOffsetRepeats further on.
 */
namespace JalbeNix.Signaling.Signals
{
    internal class QLinkWasteSignal : QLinkDefectSignal
    {
        public QLinkWasteSignal(int repeat, int image)
            : base(repeat, image)
        {
            StopPosition += Settings.WasteOffsetRepeats;
        }
    }
}
