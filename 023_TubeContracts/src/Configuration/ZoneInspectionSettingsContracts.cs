/*
 * Contracts for zone inspection settings. The base interface holds the enable flag, light and
 * colour tolerances, grid and registration geometry, bad-registration suppression, defect
 * suppression on grid lines and corner detection parameters. The texture interface adds blob size
 * and area limits and the preprocessing options on top of it. Every member has a setter and both
 * interfaces notify changes through INotifyPropertyChanged, so an editor can bind to and change
 * any value.
 */
namespace TubeContracts.Configuration.Inspection
{
    using System.ComponentModel;
    using DataClasses;
    using Enums.Inspection;

    /// <summary>
    /// Settings of a zone inspection with grid registration (the first generation, shared by text
    /// and texture inspection): tolerances, grid, registration boxes, suppression and corner detection.
    /// </summary>
    public interface IZoneInspectionSettingsGeneration0 : INotifyPropertyChanged
    {
        bool IsEnabled { get; set; }

        InspectionTolerance LightTolerances { get; set; }

        InspectionTolerance ColorTolerances { get; set; }

        Size GridSize { get; set; }

        Size RegistrationBoxSize { get; set; }

        Size RegistrationSearchRadius { get; set; }

        int ErosionSize { get; set; }

        int DilationSize { get; set; }

        bool ApplyBlurring { get; set; }

        /// <summary>
        /// The extreme and voting suppressions are separate switches, and the interface lets both
        /// be on at once. The voting window and vote threshold below are held whether or not voting
        /// is enabled.
        /// </summary>
        bool EnableBadRegistrationSuppressionExtreme { get; set; }

        bool EnableBadRegistrationSuppressionVoting { get; set; }

        Size VotingWindowRadiusSize { get; set; }

        int MinimumVotesAcceptanceThreshold { get; set; }

        int MaximumAcceptableRegOffsetDifferenceForGrids { get; set; }

        bool EnableDefectSuppressionOnGridLines { get; set; }

        bool EnableDownSamplingRegistration { get; set; }

        bool UseSSD { get; set; }

        int CornersMaxNumber { get; set; }

        double CornersQualityLevel { get; set; }

        double CornersMinDistance { get; set; }

        int CornersAverageBlockSize { get; set; }

        bool CornersUseHarrisDetector { get; set; }

        double CornersFreeParameterHarrisDetector { get; set; }
    }

    /// <summary>
    /// Texture inspection: the zone settings plus the blob segmentation of the preprocessed
    /// (illumination-corrected, binarised) zone.
    /// </summary>
    public interface ITextureInspectionSettings : IZoneInspectionSettingsGeneration0
    {
        /// <summary>
        /// Blob limits come twice, as absolute sizes and as area percentages. The interface keeps
        /// them side by side and does not check that one agrees with the other.
        /// </summary>
        Size BlobSizeMin { get; set; }

        Size BlobSizeMax { get; set; }

        double BlobMinAreaInPercent { get; set; }

        double BlobMaxAreaInPercent { get; set; }

        int BlobsLightTolerance { get; set; }

        int BlurRadius { get; set; }

        bool IsForegroundDarkOnBright { get; set; }

        int PreprocessingErosionDilationRadius { get; set; }

        bool SuppressBackgroundDefects { get; set; }

        /// <summary>
        /// A plain switch, so an implementation must read it to decide whether registration runs on
        /// the raw or the preprocessed zone.
        /// </summary>
        bool ApplyRegistrationAfterPreprocessing { get; set; }

        SelectedTextureInspectionOverlayImage SelectedOverlayImage { get; set; }
    }
}
