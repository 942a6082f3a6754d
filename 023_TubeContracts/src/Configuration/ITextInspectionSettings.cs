/*
 * Declares the read-write settings of a text inspection: an enable switch, light and colour
 * tolerances, grid and registration box sizes, filter sizes, switches for suppressing bad
 * registrations and defects on grid lines, and the corner-detection parameters.
 */
namespace TubeContracts.Configuration
{
    using System.ComponentModel;
    using DataClasses;

    /// <summary>
    /// Extends Inspection.IZoneInspectionSettingsGeneration0, so every implementer must also supply
    /// that interface's members next to these.
    /// </summary>
    public interface ITextInspectionSettings : Inspection.IZoneInspectionSettingsGeneration0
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

        bool ShowCorners { get; set; }

        bool EnableBadRegistrationSuppressionExtreme { get; set; }

        bool EnableBadRegistrationSuppressionVoting { get; set; }

        bool EnableDefectSuppressionOnGridLines { get; set; }

        int MinimumVotesAcceptanceThreshold { get; set; }

        int MaximumAcceptableRegOffsetDifferenceForGrids { get; set; }

        Size VotingWindowRadiusSize { get; set; }

        int ZoneOpacity { get; set; }

        bool BlurFirst { get; set; }

        bool EnableDownSamplingRegistration { get; set; }

        bool UseSSD { get; set; }

        int CornersMaxNumber { get; set; }

        double CornersQualityLevel { get; set; }

        double CornersMinDistance { get; set; }

        int CornersAverageBlockSize { get; set; }

        bool CornersUseHarrisDetector { get; set; }

        double CornersFreeParameterHarrisDetector { get; set; }
    }
}
