namespace TubeContracts.Inspection
{
    /// <summary>
    /// A viewable result of a variable-data read (barcode or number recognition).
    /// </summary>
    public interface IViewableVariableDataInspectionResult : IViewableInspectionResult
    {
    }
}
