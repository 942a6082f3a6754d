using System;
using System.IO;
using System.Windows.Forms;
using Brilato.Core.Inspection;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features;
using Brilato.Core.DistanceMonitoring;
using Monitoring = Brilato.Core.DistanceMonitoring.DistanceMonitoring;

namespace Brilato.Core
{
    /// <summary>
    /// Drives the distance monitoring for the feature control, beside the other inspection
    /// features: measures while the inspection is on, keeps its CSV protocol per roll and cleans
    /// up the protocol folder.
    /// </summary>
    public class DistanceMonitoringHandler
    {
        private Action m_RefreshMeasurementData;

        /// <summary>
        /// owner is the main window, which owns the results window.
        /// </summary>
        public DistanceMonitoringHandler(Form owner)
        {
            ResultsWindow = new DistanceMonitoringResultsWindow { Owner = owner };
        }

        /// <summary>
        /// Shows the results while the inspection runs (zones to measure); the repeat pipeline sets
        /// its values.
        /// </summary>
        public DistanceMonitoringResultsWindow ResultsWindow { get; }

        /// <summary>
        /// Enabled in the settings and zones defined.
        /// </summary>
        public bool IsActive => Monitoring.Instance.IsActive;

        /// <summary>
        /// Starts measuring; the CSV protocol is opened only when it is to be written
        /// (DoCreateCsvFile), so suppressCsv needs nothing more here.
        /// </summary>
        public void OnActivateInspection(Form owner, Action refreshMeasurementDataAction, bool suppressCsv, bool keepWindowState)
        {
            m_RefreshMeasurementData = refreshMeasurementDataAction;
            Monitoring.Instance.Start();
            // keepWindowState leaves the windows as they are (as the main window does).
            if (!keepWindowState && Monitoring.Instance.HasVisibleContent)
                ResultsWindow.Show();
        }

        public void OnDeactivateInspection()
        {
            Monitoring.Instance.Stop();
            ResultsWindow.Hide();
        }

        public void RemoveCsvFile()
        {
            Monitoring.Instance.RemoveCsvFile();
        }

        /// <summary>
        /// A new roll gets a new CSV protocol.
        /// </summary>
        public void OnNewRoll()
        {
            Monitoring.Instance.ResetCsvFile();
        }

        /// <summary>
        /// Deletes the protocols of the distance monitoring that hold no result.
        /// </summary>
        public void CleanUpCsvDirectory()
        {
            CsvFileWriter.CleanUpDirectory(Path.Combine(CsvFileWriter.ResultsDirectory, DistanceMonitoringCsvWriterSettings.Instance.CsvTag));
        }

        /// <summary>
        /// The distance monitoring measures in the repeat pipeline only; there is no offline run
        /// to stop.
        /// </summary>
        public void StopOffline()
        {
        }

        /// <summary>
        /// Measures the zones on the live repeat into the feature results, then lets the main
        /// window show the new measurement data.
        /// </summary>
        public void Inspect(IRepeatSettings settings, IExclusiveNativeSnapshotBuffer liveImage, int repeatIndex, int registrationX, bool hasDefects, IFeatureInspectionResults fir)
        {
            Monitoring.Instance.DoMeasure(liveImage, repeatIndex, registrationX, hasDefects, fir);
            m_RefreshMeasurementData?.Invoke();
            ResultsWindow.RefreshResults();
        }
    }
}
