using System.Windows.Forms;

namespace AuxiliaryFunctions.UI
{
    /// <summary>
    /// Message box for code that must not depend on the WinForms enums.
    /// </summary>
    public static class MessageBoxWrapper
    {
        public enum MessageBoxButtons
        {
            RetryCancel = System.Windows.Forms.MessageBoxButtons.RetryCancel
        }

        public enum MessageBoxIcon
        {
            Error = System.Windows.Forms.MessageBoxIcon.Error
        }

        public enum DialogResult
        {
            Cancel = System.Windows.Forms.DialogResult.Cancel,
            Retry = System.Windows.Forms.DialogResult.Retry
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return (DialogResult)MessageBox.Show(text, caption, (System.Windows.Forms.MessageBoxButtons)buttons,
                (System.Windows.Forms.MessageBoxIcon)icon);
        }
    }
}
