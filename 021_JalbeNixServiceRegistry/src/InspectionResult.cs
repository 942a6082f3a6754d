namespace JalbeNix.ServiceRegistry
{
    using System.Collections.Generic;
    using System.Drawing;

    using TubeContracts.Configuration;
    using TubeContracts.Enums;
    using TubeContracts.Inspection;
    using TubeContracts.Inspection.Features;

    /// <summary>
    /// Base for inspection results; defect geometry, error state and the async wait are supplied by
    /// derived classes.
    /// </summary>
    public abstract class InspectionResult : IInspectionResult
    {
        /// <summary>
        /// gets or sets the pharma state
        /// </summary>
        public PharmaState PharmaState { get; set; }

        public WasteState WasteState { get; set; }

        /// <summary>
        /// Bit mask, one bit per lane in a uint.
        /// </summary>
        public uint WasteMask { get; set; }

        public bool Inspected { get; set; }

        public bool RunFineInspection { get; set; }

        public bool RunCoarseInspection { get; set; }

        public IAutoWasteSettings AutoWasteSettings { get; set; }

        public IDefectViewEnhancementSettings DefectViewEnhancementSettings { get; set; }

        /// <summary>
        /// gets or sets the number of directly consecutive defects 
        /// </summary>
        public int DefectsInRow { get; set; }

        /// <summary>
        /// Gets the defect areas with their defect types.
        /// </summary>
        public abstract IEnumerable<TypedInspectionRect> TypedDefectAreas { get; }

        /// <summary>
        /// The repeat and its blobs: the concrete result holds them.
        /// </summary>
        public abstract IRegisteredRepeat RegisteredRepeat { get; }

        public abstract IDefectStreamInfo BlobData { get; }

        public abstract bool HasError { get; }

        public abstract bool IsEmpty { get; }

        public abstract IFeatureInspectionResults Features { get; set; }

        public ILaneDefectSizeClassification DefectSizes { get; set; }

        public abstract ILaneImageDefectMatrix DefectMatrix { get; }

        public List<BlobInfo> Blobs { get; set; }

        public ILane[] InspectionLanes { get; set; }

        public int ImagesPerLane { get; set; }

        /// <summary>
        /// Null when no bounding box was set.
        /// </summary>
        public Rectangle? DefectBoundingBox { get; set; }

        public abstract InspectionDefectType DefectType { get; }

        public bool RunWorkflow { get; set; }

        /// <summary>
        /// Per-lane waste states, held next to the single web-wide and all-lanes states.
        /// </summary>
        public WasteState[] WasteStates { get; set; }

        public WasteState WebWasteState { get; set; }

        public WasteState AllLanesWasteState { get; set; }

        /// <summary>
        /// Gets a value indicating whether the inspection results contains defects.
        /// </summary>
        /// <value>
        /// true if this instance is defective; otherwise, false.
        /// </value>
        public abstract bool IsDefective { get; }

        /// <summary>
        /// Waits for asynchronous operations to be finished and throws exceptions from aggregated inspection results
        /// </summary>
        public abstract void WaitForAsyncOperationsToBeFinsished();
    }
}
