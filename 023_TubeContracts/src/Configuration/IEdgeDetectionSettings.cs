namespace TubeContracts.Configuration
{
    using Enums;

    /// <summary>How edges are found on a gray value profile.</summary>
    public interface IEdgeDetectionSettings
    {
        GrayValueProfileFilterType FilterType { get; }

        GrayValueProfileChannelIndex ColorChannel { get; }

        int MinimumGradientPerEdgePixel { get; }

        GrayValueProfilePreciseEdgeDetectionMethod EdgeDetectionMethod { get; }
    }
}
