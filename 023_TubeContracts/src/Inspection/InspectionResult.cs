/*
 * Abstract base for the result of inspecting one repeat. Its settable properties hold the waste
 * state, the blobs, the lanes and the run flags, and they are filled by whoever runs the
 * inspection. Derived classes compute the defect areas, the error and empty flags, the features,
 * the defect matrix and the defect type.
 */
namespace TubeContracts.Inspection
{
    using System.Collections.Generic;
    using Configuration;
    using Enums;
    using Features;

    public abstract class InspectionResult : IInspectionResult
    {
        public WasteState WasteState { get; set; }
        public uint WasteMask { get; set; }
        public bool Inspected { get; set; }
        public int DefectsInRow { get; set; }
        public ILaneDefectSizeClassification DefectSizes { get; set; }
        public List<BlobInfo> Blobs { get; set; }
        public ILane[] InspectionLanes { get; set; }
        public int ImagesPerLane { get; set; }
        public bool RunFineInspection { get; set; }
        public bool RunCoarseInspection { get; set; }
        public bool RunWorkflow { get; set; }
        public IAutoWasteSettings AutoWasteSettings { get; set; }
        public IDefectViewEnhancementSettings DefectViewEnhancementSettings { get; set; }

        public abstract IEnumerable<TypedInspectionRect> TypedDefectAreas { get; }

        public abstract bool HasError { get; }

        public abstract bool IsEmpty { get; }

        /// <summary>
        /// The per-entry WasteStates array, the single WasteState, WebWasteState and
        /// AllLanesWasteState are all set independently, and nothing in this class keeps them
        /// consistent.
        /// </summary>
        public WasteState[] WasteStates { get; set; }
        public WasteState WebWasteState { get; set; }
        public WasteState AllLanesWasteState { get; set; }

        public abstract IFeatureInspectionResults Features { get; set; }

        public abstract ILaneImageDefectMatrix DefectMatrix { get; }

        public abstract InspectionDefectType DefectType { get; }

        /// <summary>
        /// Abstract, so each derived result defines which pending work a caller waits on before
        /// reading it.
        /// </summary>
        public abstract void WaitForAsyncOperationsToBeFinsished();
    }
}
