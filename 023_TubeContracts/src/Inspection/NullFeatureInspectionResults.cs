using System.Collections;
using TubeContracts.Enums;

namespace TubeContracts.Inspection.Features
{
    /// <summary>
    /// The features of a result no feature inspected: no results, no defect types, no areas.
    /// </summary>
    public class NullFeatureInspectionResults : IFeatureInspectionResults
    {
        public IMeasurementResults Measurement => null;
        public IOCRInspectionResults OCR => null;
        public IBarcodeInspectionResults Barcode => null;
        public IDeltaEInspectionResults DeltaE => null;
        public InspectionDefectType DefectTypes => default;
        public IEnumerable DefectAreas => new object[0];

        /// <summary>Ignored: the null results stay empty.</summary>
        public void SetZoneResults<T>(object result, int zoneCount, FlagedMasks<T> defectMask) where T : System.Enum
        {
        }
    }
}
