using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brilato.Core
{
    /// <summary>
    /// The on-screen number pad of the touch screen. As a dialog it returns the number typed
    /// (null when cancelled or when the entry is no number); numbers are read with a point as the
    /// decimal separator, as the presets are written (InvariantCulture). As a number block
    /// (OpenNumBlock) it stays open beside another program's text field and types into it
    /// without taking the focus.
    /// </summary>
    public class nqNumKeyboard : Form
    {
        private const int WM_CHAR = 0x0102;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOPMOST = 0x00000008;

        private readonly TextBox m_Display = new TextBox { ReadOnly = true, Width = 230, Font = new Font(FontFamily.GenericSansSerif, 20f), TextAlign = HorizontalAlignment.Right };
        private readonly IntPtr m_Target;
        /// <summary>The preset is replaced by the first key (else the keys are added to it).</summary>
        private bool m_ReplaceText;

        private nqNumKeyboard(string preset, bool withDecimalPoint, bool replacePreset, IntPtr target)
        {
            m_Target = target;
            m_ReplaceText = replacePreset;
            m_Display.Text = preset ?? string.Empty;

            Text = string.Empty;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var keys = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, MaximumSize = new Size(240, 0) };
            foreach (var key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "0" })
                keys.Controls.Add(CreateKey(key, () => Type(key[0])));
            if (withDecimalPoint || target != IntPtr.Zero)
                keys.Controls.Add(CreateKey(".", () => Type('.')));
            keys.Controls.Add(CreateKey("\u2190", () => Type('\b')));

            if (target == IntPtr.Zero)
            {
                keys.Controls.Add(CreateKey("OK", () => { DialogResult = DialogResult.OK; Close(); }));
                keys.Controls.Add(CreateKey("Cancel", () => { DialogResult = DialogResult.Cancel; Close(); }));
            }
            else
            {
                keys.Controls.Add(CreateKey("\u21b5", () => Type('\r')));
                keys.Controls.Add(CreateKey("Close", Close));
            }

            var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
            if (target == IntPtr.Zero)
                layout.Controls.Add(m_Display);
            layout.Controls.Add(keys);
            Controls.Add(layout);
        }

        /// <summary>The number block takes no focus, so the other program's text field keeps it.</summary>
        protected override bool ShowWithoutActivation => m_Target != IntPtr.Zero;

        protected override CreateParams CreateParams
        {
            get
            {
                var createParams = base.CreateParams;
                if (m_Target != IntPtr.Zero)
                    createParams.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOPMOST;
                return createParams;
            }
        }

        private static Button CreateKey(string text, Action pressed)
        {
            var key = new Button { Text = text, Size = new Size(70, 60), Font = new Font(FontFamily.GenericSansSerif, 16f) };
            key.Click += (s, e) => pressed();
            return key;
        }

        private void Type(char key)
        {
            if (m_Target != IntPtr.Zero)
            {
                PostMessage(m_Target, WM_CHAR, (IntPtr)key, IntPtr.Zero);
                return;
            }

            if (m_ReplaceText)
            {
                m_Display.Text = string.Empty;
                m_ReplaceText = false;
            }
            if (key == '\b')
            {
                if (m_Display.Text.Length > 0)
                    m_Display.Text = m_Display.Text.Substring(0, m_Display.Text.Length - 1);
            }
            else
            {
                m_Display.Text += key;
            }
        }

        /// <summary>The text entered, or null when cancelled.</summary>
        private static string ShowNumPad(string preset, bool withDecimalPoint, bool replacePreset)
        {
            using (var keyboard = new nqNumKeyboard(preset, withDecimalPoint, replacePreset, IntPtr.Zero))
            {
                return keyboard.ShowDialog() == DialogResult.OK ? keyboard.m_Display.Text : null;
            }
        }

        public static int? GetIntFromNumericalKeyboard(string preset = "", bool replacePreset = true)
        {
            var text = ShowNumPad(preset, false, replacePreset);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        public static double? GetDoubleFromNumericalKeyboard(string preset = "")
        {
            var text = ShowNumPad(preset, true, true);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : (double?)null;
        }

        /// <summary>
        /// Opens the number block for the text field target (a window handle) and returns it; it
        /// stays open until it is closed.
        /// </summary>
        public static Form OpenNumBlock(IntPtr target)
        {
            var keyboard = new nqNumKeyboard(string.Empty, true, false, target);
            keyboard.Show();
            return keyboard;
        }

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
