namespace TubeContracts.Configuration.Inspection
{
    /// <summary>
    /// Clear-label inspection: while enabled, its erosion and dilation radii replace those of the
    /// high-resolution defect settings, and its blob recipe the blob recipe.
    /// </summary>
    public interface IClearLabelInspectionSettings : IErosionDilationSettings
    {
        bool IsEnabled { get; }
    }
}
