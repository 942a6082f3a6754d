using System.Drawing;
using System.Windows.Forms;
using Brilato.Core;

namespace TubeScan
{
    /// <summary>
    /// The control window of the traversing (EagleView) camera: shows the state of its reference
    /// image sequence, and the camera's live window (traversingCameraWindowWPF) together with
    /// itself. While the roll map is frozen the live window is hidden (InternalHideTCLiveWindow).
    /// Hiding this window is handled by the main window (AfterTraversingCameraControlWindowHide).
    /// </summary>
    public class TraversingCameraControlWindow : Form
    {
        private readonly Label m_SequenceLabel = new Label { AutoSize = true, Location = new Point(10, 10) };
        private readonly System.Windows.Window m_LiveWindow;
        private bool m_InternalHideTCLiveWindow;

        public TraversingCameraControlWindow(System.Windows.Window liveWindow)
        {
            m_LiveWindow = liveWindow;
            Text = "Traversing camera";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 100);
            Controls.Add(m_SequenceLabel);
            VisibleChanged += (s, e) => UpdateLiveWindow();
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
            ForceSequenceImageUpdate();
        }

        /// <summary>Keeps the live window hidden while set (the roll map is frozen).</summary>
        public bool InternalHideTCLiveWindow
        {
            get { return m_InternalHideTCLiveWindow; }
            set
            {
                m_InternalHideTCLiveWindow = value;
                UpdateLiveWindow();
            }
        }

        /// <summary>Shows the state of the reference image sequence now (a new one may be requested).</summary>
        public void ForceSequenceImageUpdate()
        {
            var tcProductionData = tsTCProductionData.Instance;
            if (tcProductionData == null)
                return;
            m_SequenceLabel.Text = tcProductionData.TakeNewReferenceImageSequence
                ? "A new reference image sequence is taken."
                : $"Reference image sequence: {tcProductionData.CurrentReferenceImageSequenceLength} images";
        }

        private void UpdateLiveWindow()
        {
            if (m_LiveWindow == null)
                return;
            if (Visible && !m_InternalHideTCLiveWindow)
                m_LiveWindow.Show();
            else
                m_LiveWindow.Hide();
        }
    }
}
