namespace TubeContracts.Configuration
{
    using Enums;

    /// <summary>How a gray value profile is taken and searched for edges.</summary>
    public interface IGrayValueProfileSettings : IEdgeDetectionSettings
    {
        GrayValueProfileEvaluationMode EvaluationMode { get; }

        int MinimumNumberOfPixelsPerProcessingLine { get; }
    }

    /// <summary>Distance monitoring: zones, measuring, result file.</summary>
    public interface IDistanceMonitoringSettings : IGrayValueProfileSettings
    {
        bool Enabled { get; }

        bool DebugDisableInspection { get; }

        int MaximumNumberOfZonesAllowed { get; }

        InspectionResultFileEntryFrequency ProtocolEntryFrequency { get; }

        /// <summary>Repeats left out between two measured ones.</summary>
        int SkipMeasurements { get; }

        int IconBasedUpSamplingScaleX { get; }

        int IconBasedUpSamplingScaleY { get; }
    }

    /// <summary>Settings shared by all inspection features.</summary>
    public interface IGlobalInspectionFeatureSettings
    {
        /// <summary>Result files are also written while the default job is loaded.</summary>
        bool StoreCsvResultsForDefaultJob { get; }

        bool UseCalibratedImagesInEditor { get; }
    }
}
