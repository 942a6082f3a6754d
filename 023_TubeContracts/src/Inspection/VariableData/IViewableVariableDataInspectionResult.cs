namespace TubeContracts.Inspection.VariableData
{
    /// <summary>
    /// A variable-data (barcode, text) result as the roll map shows it: where on the web it lies and
    /// what kind of defect it is.
    /// </summary>
    public interface IViewableVariableDataInspectionResult : IViewableInspectionResult
    {
        InspectionDefectType InspectionDefectType { get; }

        LaneImageMask LaneMask { get; }
    }
}
