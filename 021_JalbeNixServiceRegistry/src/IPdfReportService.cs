/*
 * Creates named PDF reports and reports completion through a (string, bool) event.
 */
using System;
using TubeContracts.PdfReport;

namespace JalbeNix.ServiceRegistry
{
    public interface IPdfReportService
    {
        event Action<string, bool> ReportGeneratedAsync;

        bool UseCurrentRoll { get; set; }

        void CreateReport(string name, IPdfReportSetup setup, bool show);
    }
}
