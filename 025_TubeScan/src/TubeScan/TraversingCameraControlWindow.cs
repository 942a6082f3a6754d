using System.Drawing;
using System.Windows.Forms;
using AuxiliaryFunctions.Extensions;
using Brilato.Core;

namespace TubeScan
{
    /// <summary>
    /// The control window of the traversing (EagleView) camera: shows the state of its reference
    /// image sequence, and opens the camera's live window (traversingCameraWindowWPF) with itself.
    /// While the roll map is frozen the live window is hidden (InternalHideTCLiveWindow) and comes
    /// back after. What becomes of the live window when this window hides is the main window's
    /// (AfterTraversingCameraControlWindowHide: it stays on a second monitor).
    /// </summary>
    public class TraversingCameraControlWindow : Form
    {
        private readonly Label m_SequenceLabel = new Label { AutoSize = true, Location = new Point(10, 10) };
        private readonly System.Windows.Window m_LiveWindow;
        private bool m_InternalHideTCLiveWindow;
        /// <summary>The live window was visible when InternalHideTCLiveWindow hid it.</summary>
        private bool m_LiveWindowHiddenInternally;

        public TraversingCameraControlWindow(System.Windows.Window liveWindow)
        {
            m_LiveWindow = liveWindow;
            Text = "Traversing camera";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 100);
            Controls.Add(m_SequenceLabel);
            VisibleChanged += (s, e) =>
            {
                if (!Visible)
                    return;
                ForceSequenceImageUpdate();
                if (!m_InternalHideTCLiveWindow)
                    m_LiveWindow?.Show();
            };
            this.HideWhenClosedByUser();
        }

        /// <summary>Keeps the live window hidden while set (the roll map is frozen).</summary>
        public bool InternalHideTCLiveWindow
        {
            get { return m_InternalHideTCLiveWindow; }
            set
            {
                m_InternalHideTCLiveWindow = value;
                if (m_LiveWindow == null)
                    return;
                if (value && m_LiveWindow.IsVisible)
                {
                    m_LiveWindowHiddenInternally = true;
                    m_LiveWindow.Hide();
                }
                else if (!value && m_LiveWindowHiddenInternally)
                {
                    m_LiveWindowHiddenInternally = false;
                    m_LiveWindow.Show();
                }
            }
        }

        /// <summary>Shows the state of the reference image sequence now (a new one may be requested).</summary>
        public void ForceSequenceImageUpdate()
        {
            var tcProductionData = tsTCProductionData.Instance;
            m_SequenceLabel.Text = tcProductionData.TakeNewReferenceImageSequence
                ? "A new reference image sequence is taken."
                : $"Reference image sequence: {tcProductionData.CurrentReferenceImageSequenceLength} images";
        }
    }
}
