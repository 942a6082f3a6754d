using System.Drawing;

namespace TubeContracts.Inspection
{
    /// <summary>
    /// Base of the results the inspections give per zone (barcode, delta E, OCR); the feature
    /// results narrow its defect code. The result of a whole repeat is
    /// JalbeNix.ServiceRegistry.IInspectionResult.
    /// </summary>
    public interface IInspectionResult
    {
        bool Inspected { get; }
        bool HasError { get; }
        bool IsEmpty { get; }
        InspectionDefectType DefectType { get; }
        /// <summary>The lanes and images the zone lies in.</summary>
        LaneImageMask LaneMask { get; }
    }

    /// <summary>
    /// A repeat found and registered in the camera image.
    /// </summary>
    public interface IRegisteredRepeat
    {
        int RepeatIndex { get; }
        /// <summary>Camera line of the repeat's first row.</summary>
        long Line { get; }
        int Length { get; }
        bool IsProcessible { get; }
        bool FlashOff { get; }
        bool GoodRegistration { get; }
        bool XRegistered { get; }
        bool YRegistered { get; }
        double Precision { get; }
        Structs.sRegistration RegistrationInfo { get; }
        /// <summary>The settings as they were when the repeat was cut.</summary>
        IRepeatSettings RepeatSettings { get; }
        /// <summary>The repeat's rows in the striped ring buffer.</summary>
        Buffers.IExclusiveNativeSnapshotBuffer Snapshot { get; }
        Buffers.IExclusiveNativeBuffer FeatureMap { get; }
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
    public struct TypedInspectionRect
    {
        public Rectangle Rect { get; set; }
        public InspectionDefectType DefectType { get; set; }
        public uint SubType { get; set; }
        /// <summary>The lanes and images of the repeat the rectangle lies in.</summary>
        public LaneImageMask LaneImageMask { get; set; }
    }

    /// <summary>
    /// Defect sizes found per lane.
    /// </summary>
    public interface ILaneDefectSizeClassification
    {
        Enums.LaneDefectSize GetLaneDefectSize(int lane);
    }

    /// <summary>
    /// Defects per lane and image of a repeat.
    /// </summary>
    public interface ILaneImageDefectMatrix
    {
        /// <summary>The lanes and images of the defects the filter takes, united.</summary>
        LaneImageMask GetDefectMask(ImageDefectMatrixFilter filter = ImageDefectMatrixFilter.ALL);
    }

    /// <summary>
    /// Which defects of a lane/image defect matrix GetDefectMask unites: all of them, or only those
    /// of the features (barcode, delta E, measurement, number recognition) without the print inspection.
    /// </summary>
    public enum ImageDefectMatrixFilter
    {
        ALL,
        ANYFEATURE
    }
}

namespace TubeContracts.Inspection.Features
{
    /// <summary>
    /// Results of the feature inspections (barcode, delta E, OCR, measurement) of one repeat.
    /// </summary>
    public interface IFeatureInspectionResults
    {
        IMeasurementResults Measurement { get; }
        IOCRInspectionResults OCR { get; }
        IBarcodeInspectionResults Barcode { get; }
        IDeltaEInspectionResults DeltaE { get; }
        /// <summary>The defect types of the features that gave results.</summary>
        InspectionDefectType DefectTypes { get; }
        /// <summary>The defect-file areas (DefectAreaHeaderV3) of the defective zones.</summary>
        System.Collections.IEnumerable DefectAreas { get; }
        void SetZoneResults<T>(object result, int zoneCount, FlagedMasks<T> defectMask) where T : System.Enum;
    }

    /// <summary>
    /// The zone results of one feature with the lanes and images they found defective.
    /// </summary>
    public interface IFeatureInspectionResultBase<T> where T : System.Enum
    {
        FlagedMasks<T> DefectMask { get; set; }
        int ActiveZones { get; set; }
    }

    public interface IDeltaEInspectionResults : IFeatureInspectionResultBase<Enums.DeltaEDefectType>
    {
        IDeltaEInspectionResult[] Results { get; set; }
    }

    public interface IBarcodeInspectionResults : IFeatureInspectionResultBase<Enums.BarcodeDetectionErrorId>
    {
        IBarcodeInspectionResult[] Results { get; set; }
    }

    public interface IOCRInspectionResults : IFeatureInspectionResultBase<Enums.NumberRecognitionErrorId>
    {
        INumberRecognitionResult[] Results { get; set; }
    }

    public interface IMeasurementResults : IFeatureInspectionResultBase<Enums.MeasurementFailure>
    {
        IMeasurementResult[] Results { get; set; }
    }
}
