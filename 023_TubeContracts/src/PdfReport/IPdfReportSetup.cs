namespace TubeContracts.PdfReport
{
    /// <summary>
    /// What a PDF report contains.
    /// </summary>
    public interface IPdfReportSetup
    {
    }
}
