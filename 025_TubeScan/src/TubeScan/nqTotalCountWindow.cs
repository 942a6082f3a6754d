using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeScan
{
    /// <summary>
    /// Asks the window to reset the repeat count of the roll (a new roll); true when it was reset.
    /// </summary>
    public delegate bool RepeatCountResetHandler(bool isStateChangeRequested, bool askForConfirmation);

    /// <summary>
    /// The total-count window: the operator resets the roll's repeat count (with confirmation) or
    /// asks for the roll's PDF report. The report is offered when the dynamic roll map is shown.
    /// </summary>
    public class nqTotalCountWindow : Form
    {
        public event RepeatCountResetHandler ResetEvent;
        public event EventHandler CreateAndShowPdfReportEvent;

        protected readonly Button ResetButton = new Button { Text = "Reset", Size = new Size(120, 60) };
        protected readonly Button ReportButton = new Button { Text = "PDF report", Size = new Size(120, 60) };
        protected readonly Label MessageLabel = new Label { AutoSize = true };

        public nqTotalCountWindow(bool dynamicRollMapShown)
        {
            Text = "Total repeats";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(280, 140);
            MessageLabel.Location = new Point(10, 10);
            MessageLabel.Text = "Reset the repeat count for a new roll.";
            ResetButton.Location = new Point(10, 70);
            ReportButton.Location = new Point(150, 70);
            ReportButton.Enabled = dynamicRollMapShown;
            ResetButton.Click += (s, e) => Reset(true);
            ReportButton.Click += (s, e) => CreateAndShowPdfReportEvent?.Invoke(this, EventArgs.Empty);
            Controls.AddRange(new Control[] { MessageLabel, ResetButton, ReportButton });
        }

        /// <summary>Resets the count through the window's handler; closes when it was reset.</summary>
        protected void Reset(bool askForConfirmation)
        {
            if (ResetEvent?.Invoke(false, askForConfirmation) == true)
                Close();
        }
    }
}
