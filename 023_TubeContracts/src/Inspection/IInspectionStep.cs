using System.Collections.Generic;
using System.Drawing;
using TubeContracts.Inspection.Buffers;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// One inspection the inspection registry runs over every repeat (the coarse inspection, ...).
    /// </summary>
    public interface IInspection
    {
        /// <summary>The defect type its step reports under; the key of its step in the result.</summary>
        InspectionDefectType DefectType { get; }

        /// <summary>Inspects the registered repeat, marking defect pixels in <paramref name="resultMask"/>.</summary>
        IInspectionStep Inspect(IRegisteredRepeat repeat, IExclusiveNativeBuffer resultMask);
    }

    /// <summary>
    /// What one inspection found in a repeat: whether it is defective, under which defect type, and
    /// the defect areas (lanes and images of the repeat).
    /// </summary>
    public interface IInspectionStep
    {
        bool IsDefective { get; }

        InspectionDefectType DefectType { get; }

        IEnumerable<TypedInspectionRect> GetTypedDefectAreas();
    }

    public static class IInspectionStepExtensions
    {
        /// <summary>The lanes of all defect areas of the step.</summary>
        public static LaneType GetDefectLanes(IInspectionStep step)
        {
            uint lanes = 0;
            foreach (var area in step.GetTypedDefectAreas())
                lanes |= area.LaneImageMask.LaneMask;
            return lanes;
        }

        /// <summary>
        /// One area around all <paramref name="areas"/> (their types, lanes and images together), or
        /// null if there are none.
        /// </summary>
        public static TypedInspectionRect? Union(IEnumerable<TypedInspectionRect> areas)
        {
            TypedInspectionRect? union = null;
            foreach (var area in areas)
            {
                union = union.HasValue
                    ? new TypedInspectionRect
                    {
                        Rect = Rectangle.Union(union.Value.Rect, area.Rect),
                        DefectType = union.Value.DefectType | area.DefectType,
                        LaneImageMask = new LaneImageMask(union.Value.LaneImageMask.LaneMask | area.LaneImageMask.LaneMask,
                                                          (byte)(union.Value.LaneImageMask.ImageMask | area.LaneImageMask.ImageMask))
                    }
                    : area;
            }
            return union;
        }
    }
}
