namespace TubeContracts.PdfReport
{
    /// <summary>
    /// The inspection parameters printed in a roll's report.
    /// </summary>
    public interface IPdfReportInspectionInfo
    {
    }
}
