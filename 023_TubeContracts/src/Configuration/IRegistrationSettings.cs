/*
 * Registration flags and values are read-only except the sample zone coordinates; System.Drawing
 * supplies the Size type of the fine-tuning window and search radius.
 */
using System.Drawing;

namespace TubeContracts.Configuration
{
    /// <summary>
    /// The registration of the repeats (RegistrationSettings): which directions are followed, the
    /// sample zone and its histograms, the fine tuning and the queues that smooth the web movement.
    /// </summary>
    public interface IRegistrationSettings
    {
        bool DisableXSynchronisation { get; }
        bool DisableYSynchronisation { get; }
        bool AutoDetectRegistrationZone { get; }
        bool CoarseRegistrationEnabled { get; }
        bool DisableXCoarseRegistration { get; }
        bool DisableYCoarseRegistration { get; }

        /// <summary>
        /// The only settable members here, so callers can move the sample zone through this
        /// interface but can change nothing else.
        /// </summary>
        int RegistrationSampleZoneX { get; set; }
        int RegistrationSampleZoneY { get; set; }

        int HistogramLeft { get; }
        int HistogramWidth { get; }
        bool HistogramUseSquaresForX { get; }
        bool HistogramUseSquaresForY { get; }
        int HistoYRegStart { get; }
        int HistoYRegStop { get; }

        bool EnableRegistrationFineTuning { get; }
        /// <summary>
        /// An integer method selector; its name lists the values 0, 1 and 2 with the method each
        /// one picks.
        /// </summary>
        int RegistrationFineTuningMethod_0_NCC_1_SSD_2_SAD { get; }
        bool EnableRegistrationFineTuningDownsampling_SSD_SAD { get; }
        bool EnableRegistrationFineTuningNCCWeightedAveraging { get; }
        int RegistrationFineTuningWindowSizeWidth { get; }
        int RegistrationFineTuningWindowSizeHeight { get; }
        /// <summary>
        /// Offered beside the separate width and height integers; both forms are read-only here.
        /// </summary>
        Size RegistrationFineTuningWindowSize { get; }
        Size RegistrationFineTuningSearchRadius { get; }

        int WebMovementXMax { get; }
        int WebMovementXStart { get; }
        int WebMovementXStop { get; }
        int XTQCapacity { get; }
        double XTQMedianAcceptableTolerance { get; }
        int XTQSwitchCount { get; }
    }
}
