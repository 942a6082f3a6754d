using System.Windows;

namespace TubeContracts.Inspection.Features.DeltaE
{
    /// <summary>
    /// Zone data for Delta-E rectangular area based color result.
    /// </summary>
    public interface IDeltaEZoneData
    {
        /// <summary>
        /// Centre of the measured area in image coordinates.
        /// </summary>
        Point Center { get; set; }

        string ProcessingColorOnReferenceImage { get; set; }

    }
}
