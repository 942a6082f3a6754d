/*
 * Holds persisted divider positions in millimetres, disabled lane indexes and limits, plus the
 * pixel widths and scale that relate camera pixels to the view.
 */
namespace Brilato.Core.Lanes
{
    public interface ILaneDividerSettings
    {
        double MinLaneWidthMM { get; set; }
        int MaxNumberOfLanes { get; set; }
        double[] PositionsMM { get; set; }
        int[] DisabledLanes { get; set; }

        int StripeWidthTotalNumberOfUsedPixels { get; }
        double UserControlScale { get; }
        int UserControlWindowWidth { get; }
    }
}
