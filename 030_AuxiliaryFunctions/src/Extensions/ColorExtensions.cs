namespace AuxiliaryFunctions.Extensions
{
    /// <summary>
    /// Conversions between the WinForms/GDI colour and the WPF colour.
    /// </summary>
    public static class ColorExtensions
    {
        public static System.Drawing.Color ToGdiColor(this System.Windows.Media.Color color)
        {
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Windows.Media.Color ToWpfColor(this System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
