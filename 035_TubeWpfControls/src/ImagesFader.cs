using System.Windows.Controls;

namespace TubeWpfControls
{
    /// <summary>
    /// Background area of the splash window that its images are shown in.
    /// </summary>
    public class ImagesFader : Grid
    {
    }
}
