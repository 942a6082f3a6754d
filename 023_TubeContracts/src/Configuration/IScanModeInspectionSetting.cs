/*
 * Exposes the scan-mode stripe geometry read-only, with change notification through
 * INotifyPropertyChanged; the per-camera values come as int arrays.
 */
using System.ComponentModel;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// Stripe geometry of the scan mode: stripe height, the pixels each camera contributes, the
    /// paddings and offsets between the cameras.
    /// </summary>
    public interface IScanModeInspectionSetting : INotifyPropertyChanged
    {
        int CameraStripeHeight_lines { get; }
        double CameraPhysicalStripeHeight_mm { get; }
        double PhysicalStripeHeight_mm { get; }
        double HeightCompensationFactor { get; }
        int GlobalStripeOffset { get; }
        int PlacementOffset_mm { get; }
        double StripeCameraResolution_mm { get; }
        double StripeCamera_StaticStripeCorrectionFactor { get; }
        double StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe { get; }
        int StripeCamera_EncoderStripeHeightWithOffset_pulses { get; }
        int StripeCamera_EncoderStripeOffset_pulses { get; }
        /// <summary>
        /// Totals of used, aligned used and unused pixels across the stripe width, beside the
        /// per-camera counts in StripeWidthNumberOfUsedPixels.
        /// </summary>
        int StripeWidthTotalNumberOfUsedPixels { get; }
        int AlignedStripeWidthTotalNumberOfUsedPixels { get; }
        int StripeWidthTotalNumberOfUnusedPixels { get; }
        int[] StripeWidthNumberOfUsedPixels { get; }
        int[] LeftPaddings { get; }
        /// <summary>
        /// Sync LED offsets of the traversing camera, one array per axis.
        /// </summary>
        int[] TraversingCameraSyncLedOffsetX { get; }
        int[] TraversingCameraSyncLedOffsetY { get; }
        /// <summary>
        /// A method rather than a property, unlike the other arrays.
        /// </summary>
        int[] StripeOffsetArray();
    }
}
