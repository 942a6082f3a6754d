using System.Drawing;
using System.Windows.Forms;
using AuxiliaryFunctions.Extensions;

namespace TubeScan
{
    /// <summary>
    /// The window of the visual settings (how the live and defect images are shown), over the
    /// current reference image, which the main window hands in with every new reference. The
    /// window is kept and hidden, not closed.
    /// </summary>
    public class VisualSettingsWindow : Form
    {
        private readonly PictureBox m_ReferenceImage = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };

        public VisualSettingsWindow()
        {
            Text = "Visual settings";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(800, 600);
            Controls.Add(m_ReferenceImage);
            this.HideWhenClosedByUser();
        }

        public void UpdateReferenceImage(Bitmap referenceImage)
        {
            m_ReferenceImage.Image = referenceImage;
        }
    }
}
