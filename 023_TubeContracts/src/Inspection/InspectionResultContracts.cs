using System.Drawing;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// Result of one inspected repeat; InspectionResult is its base class.
    /// </summary>
    public interface IInspectionResult
    {
        bool Inspected { get; }
        bool HasError { get; }
        bool IsEmpty { get; }
        InspectionDefectType DefectType { get; }
    }

    /// <summary>
    /// A repeat found and registered in the camera image.
    /// </summary>
    public interface IRegisteredRepeat
    {
    }

    /// <summary>
    /// Counters of the last inspected repeat.
    /// </summary>
    public struct InspectedRepeatInfo
    {
        public int RepeatIndex;
        public long CameraLine;
    }

    /// <summary>
    /// A defect area of an inspection result with its defect type and sub type.
    /// </summary>
    public class TypedInspectionRect
    {
        public Rectangle Rect { get; set; }
        public InspectionDefectType DefectType { get; set; }
        public uint SubType { get; set; }
    }

    /// <summary>
    /// Defect sizes found per lane.
    /// </summary>
    public interface ILaneDefectSizeClassification
    {
    }

    /// <summary>
    /// Defects per lane and image of a repeat.
    /// </summary>
    public interface ILaneImageDefectMatrix
    {
    }
}

namespace TubeContracts.Inspection.Features
{
    /// <summary>
    /// Results of the feature inspections (barcode, delta E, OCR, measurement) of one repeat.
    /// </summary>
    public interface IFeatureInspectionResults
    {
        void SetZoneResults<T>(object result, int zoneCount, FlagedMasks<T> defectMask) where T : System.Enum;
    }
}
