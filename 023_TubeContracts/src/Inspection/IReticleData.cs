/*
 * A reticle shape: a location and a processing-area size, plus the IShapeData ids.
 */
using System.Drawing;

namespace TubeContracts.Inspection.Features.Measurement
{
    public interface IReticleData : IShapeData
    {
        Point Location { get; set; }

        int ProcessingAreaWidth { get; set; }

        int ProcessingAreaHeight { get; set; }
    }
}
