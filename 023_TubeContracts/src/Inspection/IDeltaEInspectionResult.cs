/*
 * A Delta-E result: the colour difference, the inspected rectangle, and a Delta-E defect code that
 * hides the base one.
 */
using System.Drawing;
using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
    public interface IDeltaEInspectionResult : IInspectionResult
    {
        double DeltaE { get; set; }

        new DeltaEDefectType DefectCode { get; set; }

        Rectangle InspectedRect { get; set; }

        void Assign(IDeltaEInspectionResult source);
    }
}
