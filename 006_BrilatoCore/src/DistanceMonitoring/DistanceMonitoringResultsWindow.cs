using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AuxiliaryFunctions.Extensions;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;

namespace Brilato.Core.DistanceMonitoring
{
    /// <summary>
    /// The results of the distance monitoring while the inspection runs: the roll's count of
    /// measurement defects and the latest defects of the history (newest first, at most
    /// nqConst.MaxNumberOfMeasurementDefectHistoryElements). HideDefects hides the defects found
    /// so far (new zones were made); the defects found after it are shown. The values are set from
    /// the repeat pipeline; RefreshResults shows them on the window's thread. The window is kept
    /// and hidden, not closed.
    /// </summary>
    public class DistanceMonitoringResultsWindow : Form
    {
        private readonly Label m_DefectCountLabel = new Label { AutoSize = true, Dock = DockStyle.Top };
        private readonly ListBox m_Defects = new ListBox { Dock = DockStyle.Fill };
        private bool m_HideDefects;
        /// <summary>The size of the defect history when the defects were hidden.</summary>
        private int m_HiddenDefects;

        public DistanceMonitoringResultsWindow()
        {
            Text = "Distance monitoring";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(360, 200);
            Controls.Add(m_Defects);
            Controls.Add(m_DefectCountLabel);
            Shown += (s, e) => RefreshResults();
            this.HideWhenClosedByUser();
        }

        public int MeasurementDefectCount { get; set; }

        public bool HideDefects
        {
            get { return m_HideDefects; }
            set
            {
                m_HideDefects = value;
                m_HiddenDefects = value ? DistanceMonitoring.Instance.DefectHistory.Count : 0;
            }
        }

        public void RefreshResults()
        {
            if (!IsHandleCreated)
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshResults));
                return;
            }

            bool metric = (ServiceExtensions.Settings[SettingsType.UserIO] as IUserIOSettings).Metric;
            var history = DistanceMonitoring.Instance.DefectHistory.ToArray();
            var shown = HideDefects ? Math.Max(0, history.Length - m_HiddenDefects) : history.Length;

            m_DefectCountLabel.Text = $"Measurement defects: {MeasurementDefectCount}";
            m_Defects.Items.Clear();
            foreach (var defect in history.Take(Math.Min(shown, nqConst.MaxNumberOfMeasurementDefectHistoryElements)))
            {
                m_Defects.Items.Add($"Repeat {defect.Repeat}, zone {defect.ZoneId}: {MeasurementResult.ToDisplayString(false, defect.ErrorCode, defect.Result, metric, defect.IsAbsolute)}");
            }
        }
    }
}
