using System.Windows.Controls;

namespace TubeWpfControls
{
    /// <summary>
    /// Text box of the touch screens (BackupRestoreWindow); input comes from the system keyboard.
    /// </summary>
    public class KeyboardTextbox : TextBox
    {
    }
}
