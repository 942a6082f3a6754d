/*
 * Shows forms and common dialogs modally through one entry point, which first raises the system
 * provider's before-dialog-shown event and then returns the dialog's result.
 */
using System;
using System.Windows.Forms;

namespace Brilato.Core
{
    public static class nqWindowManager
    {
        public static DialogResult ShowModal(Form formToShow)
        {
            // The argument is checked before the event is raised, so a null argument throws
            // without notifying subscribers.
            if (formToShow == null)
            {
                throw new ArgumentNullException("formToShow");
            }

            SystemProvider.Instance.RaiseBeforeDialogShownEvent();

            // Blocks until the form closes and returns its DialogResult.
            return formToShow.ShowDialog();
        }

        public static DialogResult ShowModal(Form formToShow, Form owner)
        {
            if (formToShow == null)
            {
                throw new ArgumentNullException("formToShow");
            }

            SystemProvider.Instance.RaiseBeforeDialogShownEvent();

            return formToShow.ShowDialog(owner);
        }

        public static DialogResult ShowModal(CommonDialog dialog)
        {
            if (dialog == null)
            {
                throw new ArgumentNullException("dialog");
            }

            SystemProvider.Instance.RaiseBeforeDialogShownEvent();

            return dialog.ShowDialog();
        }
    }
}
