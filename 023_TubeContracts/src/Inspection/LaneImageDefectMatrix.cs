using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// The lanes and images each kind of defect was found in: per feature (by its defect code)
    /// and per blob flag of the inspection.
    /// </summary>
    public class LaneImageDefectMatrix : ILaneImageDefectMatrix
    {
        public FlagedMasks<BarcodeDetectionErrorId> Barcode { get; set; } = FlagedMasks<BarcodeDetectionErrorId>.Empty;
        public FlagedMasks<DeltaEDefectType> DeltaE { get; set; } = FlagedMasks<DeltaEDefectType>.Empty;
        public FlagedMasks<MeasurementFailure> Measurement { get; set; } = FlagedMasks<MeasurementFailure>.Empty;
        public FlagedMasks<NumberRecognitionErrorId> NumberRecognition { get; set; } = FlagedMasks<NumberRecognitionErrorId>.Empty;
        public FlagedMasks<nqDefectBlobFlags> Inspection { get; set; } = FlagedMasks<nqDefectBlobFlags>.Empty;
    }

    /// <summary>
    /// The matrix of a result nothing was found in yet.
    /// </summary>
    public class NullLaneImageDefectMatrix : ILaneImageDefectMatrix
    {
    }
}
