using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeScan
{
    /// <summary>
    /// The debug output window of the main window: lines of the debug options (tbxBestMatch) and
    /// each switch of the min/max shadow buffer. The text is kept while the window is closed.
    /// </summary>
    public class DebugOutput : Form
    {
        public static readonly TextBox tbxBestMatch = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };

        public DebugOutput()
        {
            Text = "Debug output";
            ClientSize = new Size(600, 400);
            Controls.Add(tbxBestMatch);
            // The text box outlives the window.
            FormClosing += (s, e) => Controls.Remove(tbxBestMatch);
        }

        /// <summary>The reference handling switched the min/max shadow buffer (on its thread).</summary>
        public static void DebugShadowEvent(bool useShadowBuffer)
        {
            if (tbxBestMatch.IsHandleCreated && tbxBestMatch.InvokeRequired)
            {
                tbxBestMatch.BeginInvoke(new Action(() => DebugShadowEvent(useShadowBuffer)));
                return;
            }
            tbxBestMatch.AppendText($"Min/max shadow buffer in use: {useShadowBuffer}\r\n");
        }
    }
}
