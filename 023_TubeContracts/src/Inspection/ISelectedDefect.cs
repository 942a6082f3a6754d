namespace TubeContracts.Inspection
{
    /// <summary>
    /// A defect or track event picked on the roll map: where it is and which defect-file entry
    /// holds its images.
    /// </summary>
    public interface ISelectedDefect
    {
        int Lane { get; }
        double DefectPosition { get; }
        InspectionDefectType DefectType { get; }

        /// <summary>Defect-file entry of a selected defect; 0 when an event is selected.</summary>
        int DefectStorageIndex { get; }

        /// <summary>Defect-file entry of a selected track event; 0 when a defect is selected.</summary>
        int EventStorageIndex { get; }
    }
}
