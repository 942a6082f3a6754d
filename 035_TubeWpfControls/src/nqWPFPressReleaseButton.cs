using System.Windows.Controls;

namespace TubeWpfControls
{
    /// <summary>
    /// Button of the roll map window (Freeze).
    /// </summary>
    public class nqWPFPressReleaseButton : Button
    {
    }
}
