/*
 * Builds a modal on-screen keyboard whose buttons edit one text box, then reads that box when the
 * dialog ends. The private constructor lays out the display, four rows of character keys and a row
 * of command keys. GetStringFromTextKeyboard creates the form, shows it modally and returns the
 * display's text only when OK closed it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brilato.Core
{
    /// <summary>
    /// The on-screen text keyboard of the touch screen: a dialog that returns the text typed, or
    /// null when cancelled.
    /// </summary>
    public class nqTextKeyboard : Form
    {
        /// <summary>
        /// Not read-only, so the text can also be edited in the box itself, besides through the
        /// keys.
        /// </summary>
        private readonly TextBox m_Display = new TextBox { Width = 600, Font = new Font(FontFamily.GenericSansSerif, 16f) };

        private nqTextKeyboard(string preset, string caption)
        {
            Text = caption ?? string.Empty;
            m_Display.Text = preset ?? string.Empty;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
            layout.Controls.Add(m_Display);
            // Only uppercase letters are offered; the last row adds hyphen, point and underscore.
            foreach (var row in new[] { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM-._" })
            {
                var keys = new FlowLayoutPanel { AutoSize = true };
                // Each button captures its own loop character and appends it at the end of the
                // text, wherever the caret is.
                foreach (var key in row)
                    keys.Controls.Add(CreateKey(key.ToString(), () => m_Display.AppendText(key.ToString())));
                layout.Controls.Add(keys);
            }

            var commands = new FlowLayoutPanel { AutoSize = true };
            // Removes the last character; on an empty text it does nothing.
            commands.Controls.Add(CreateKey("\u2190", () =>
            {
                if (m_Display.Text.Length > 0)
                    m_Display.Text = m_Display.Text.Substring(0, m_Display.Text.Length - 1);
            }, 110));
            commands.Controls.Add(CreateKey(" ", () => m_Display.AppendText(" "), 220));
            // DialogResult is set before closing; only OK makes GetStringFromTextKeyboard return
            // the text.
            commands.Controls.Add(CreateKey("OK", () => { DialogResult = DialogResult.OK; Close(); }, 110));
            commands.Controls.Add(CreateKey("Cancel", () => { DialogResult = DialogResult.Cancel; Close(); }, 110));
            layout.Controls.Add(commands);
            Controls.Add(layout);
        }

        /// <summary>
        /// The default width gives square character keys; the command keys pass wider widths.
        /// </summary>
        private static Button CreateKey(string text, Action pressed, int width = 54)
        {
            var key = new Button { Text = text, Size = new Size(width, 54), Font = new Font(FontFamily.GenericSansSerif, 14f) };
            key.Click += (s, e) => pressed();
            return key;
        }

        public static string GetStringFromTextKeyboard(string preset = "", string caption = "")
        {
            using (var keyboard = new nqTextKeyboard(preset, caption))
            {
                // The text is read before the using block disposes the form; Cancel or closing the
                // window returns null.
                return keyboard.ShowDialog() == DialogResult.OK ? keyboard.m_Display.Text : null;
            }
        }
    }
}
