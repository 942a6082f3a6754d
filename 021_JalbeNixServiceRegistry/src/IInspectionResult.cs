namespace JalbeNix.ServiceRegistry
{
    using TubeContracts.Enums;
    using TubeContracts.Inspection;
    using TubeContracts.Inspection.Features;

    /// <summary>
    /// Result of one inspected repeat; InspectionResult is its base class. (The per-zone results
    /// of the features derive from TubeContracts.Inspection.IInspectionResult.)
    /// </summary>
    public interface IInspectionResult
    {
        bool Inspected { get; }
        bool HasError { get; }
        bool IsEmpty { get; }
        InspectionDefectType DefectType { get; }
        /// <summary>The repeat this result belongs to.</summary>
        IRegisteredRepeat RegisteredRepeat { get; }
        /// <summary>The blobs found, as written into the blob ring buffer.</summary>
        IDefectStreamInfo BlobData { get; }
        IFeatureInspectionResults Features { get; }
        ILaneDefectSizeClassification DefectSizes { get; }
        ILaneImageDefectMatrix DefectMatrix { get; }
        /// <summary>Per-lane waste states.</summary>
        WasteState[] WasteStates { get; }
        WasteState WebWasteState { get; }
        /// <summary>Lanes to waste, one bit a lane.</summary>
        uint WasteMask { get; }
        /// <summary>The defect areas with their defect types, and the box around all of them (null: none).</summary>
        System.Collections.Generic.IEnumerable<TypedInspectionRect> TypedDefectAreas { get; }
        System.Drawing.Rectangle? DefectBoundingBox { get; }
        void WaitForAsyncOperationsToBeFinsished();
    }
}
