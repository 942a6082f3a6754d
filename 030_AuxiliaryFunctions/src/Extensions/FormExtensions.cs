using System.Windows.Forms;

namespace AuxiliaryFunctions.Extensions
{
    public static class FormExtensions
    {
        /// <summary>
        /// The user's close hides the window, so it can be shown again with its state; any other
        /// close (the program, Windows) closes it.
        /// </summary>
        public static void HideWhenClosedByUser(this Form form)
        {
            form.FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    form.Hide();
                }
            };
        }
    }
}
