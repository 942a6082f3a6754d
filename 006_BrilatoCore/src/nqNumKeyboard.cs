using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brilato.Core
{
    /// <summary>
    /// The on-screen number pad of the touch screen: a modal input of a whole or decimal number
    /// (null when cancelled or not a number), or a free number block that types into another
    /// program's window.
    /// </summary>
    public static class nqNumKeyboard
    {
        private const int WM_CHAR = 0x0102;
        private const string Keys = "789456123-0.";

        public static int? GetIntFromNumericalKeyboard(string initialValue = "", bool topMost = true)
        {
            var text = Show(initialValue, topMost);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        public static double? GetDoubleFromNumericalKeyboard(string initialValue = "", bool topMost = true)
        {
            var text = Show(initialValue, topMost)?.Replace(',', '.');
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : (double?)null;
        }

        /// <summary>A number block, not modal, whose keys go to the window with the handle.</summary>
        public static Form OpenNumBlock(IntPtr targetWindow)
        {
            var form = new Form { Text = "", FormBorderStyle = FormBorderStyle.FixedToolWindow, TopMost = true, ShowInTaskbar = false, ClientSize = new Size(180, 240) };
            AddKeys(form, 0, c => PostMessage(targetWindow, WM_CHAR, (IntPtr)c, IntPtr.Zero));
            form.Show();
            return form;
        }

        private static string Show(string initialValue, bool topMost)
        {
            using (var form = new Form { FormBorderStyle = FormBorderStyle.FixedDialog, TopMost = topMost, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(180, 320) })
            {
                var input = new TextBox { Text = initialValue, Bounds = new Rectangle(0, 0, 180, 30) };
                form.Controls.Add(input);
                AddKeys(form, 40, c => input.Text += c);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(0, 280, 90, 40) };
                var cancel = new Button { Text = "X", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(90, 280, 90, 40) };
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? input.Text : null;
            }
        }

        private static void AddKeys(Form form, int top, Action<char> pressed)
        {
            for (int i = 0; i < Keys.Length; i++)
            {
                var c = Keys[i];
                var key = new Button { Text = c.ToString(), Bounds = new Rectangle(i % 3 * 60, top + i / 3 * 60, 60, 60) };
                key.Click += (s, e) => pressed(c);
                form.Controls.Add(key);
            }
        }

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }

    /// <summary>The text input of the touch screen; null when cancelled.</summary>
    public static class nqTextKeyboard
    {
        public static string GetStringFromTextKeyboard(string initialValue = "", string caption = "")
        {
            using (var form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, TopMost = true, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(300, 80) })
            {
                var input = new TextBox { Text = initialValue, Bounds = new Rectangle(0, 0, 300, 30) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(0, 40, 150, 40) };
                var cancel = new Button { Text = "X", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(150, 40, 150, 40) };
                form.Controls.AddRange(new Control[] { input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK ? input.Text : null;
            }
        }
    }
}
