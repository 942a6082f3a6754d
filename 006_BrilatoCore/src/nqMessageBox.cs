using System.Windows.Forms;

namespace Brilato.Core
{
    /// <summary>
    /// The program's message box: the text with the program's name as caption, optionally above all
    /// other windows.
    /// </summary>
    public static class nqMessageBox
    {
        public enum nqMessageBoxButton
        {
            OK,
            Ok = OK,
            YesNo
        }

        public static DialogResult Show(string text, nqMessageBoxButton button = nqMessageBoxButton.OK, bool topMost = false)
        {
            var buttons = button == nqMessageBoxButton.YesNo ? MessageBoxButtons.YesNo : MessageBoxButtons.OK;
            if (!topMost)
                return MessageBox.Show(text, Application.ProductName, buttons);
            using (var owner = new Form { TopMost = true })
            {
                return MessageBox.Show(owner, text, Application.ProductName, buttons);
            }
        }
    }
}
