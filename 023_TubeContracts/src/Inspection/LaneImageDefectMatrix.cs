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

        public LaneImageMask GetDefectMask(ImageDefectMatrixFilter filter = ImageDefectMatrixFilter.ALL)
        {
            var mask = new LaneImageMask();
            Unite(ref mask, Barcode);
            Unite(ref mask, DeltaE);
            Unite(ref mask, Measurement);
            Unite(ref mask, NumberRecognition);
            if (filter == ImageDefectMatrixFilter.ALL)
                Unite(ref mask, Inspection);
            return mask;
        }

        private static void Unite<T>(ref LaneImageMask mask, FlagedMasks<T> masks) where T : System.Enum
        {
            foreach (var m in masks.Masks.Values)
                mask = new LaneImageMask(mask.LaneMask | m.LaneMask, (byte)(mask.ImageMask | m.ImageMask));
        }
    }

    /// <summary>
    /// The matrix of a result nothing was found in yet.
    /// </summary>
    public class NullLaneImageDefectMatrix : ILaneImageDefectMatrix
    {
        public LaneImageMask GetDefectMask(ImageDefectMatrixFilter filter = ImageDefectMatrixFilter.ALL) => new LaneImageMask();
    }
}
