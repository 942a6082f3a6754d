namespace TubeScan.Properties
{
    using System.Drawing;
    using System.IO;
    using System.Resources;

    /// <summary>
    /// The images of the main window, from Resources.resx (blank placeholders).
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("TubeScan.Properties.Resources", typeof(Resources).Assembly));

        internal static Bitmap button_label_on => GetBitmap(nameof(button_label_on));

        internal static Bitmap button_label_off => GetBitmap(nameof(button_label_off));

        internal static Bitmap iconInfo_16x16 => GetBitmap(nameof(iconInfo_16x16));

        internal static Bitmap iconInfo_16x16_gray => GetBitmap(nameof(iconInfo_16x16_gray));

        internal static Bitmap iconWarning_16x16 => GetBitmap(nameof(iconWarning_16x16));

        internal static Bitmap iconError_16x16 => GetBitmap(nameof(iconError_16x16));

        internal static Bitmap butRewinderHorizontal => GetBitmap(nameof(butRewinderHorizontal));

        internal static Bitmap butRewinderVertical => GetBitmap(nameof(butRewinderVertical));

        // The .resx holds the PNG files as bytes (the SDK build embeds no serialized bitmaps).
        private static Bitmap GetBitmap(string name) => new Bitmap(new MemoryStream((byte[])ResourceManager.GetObject(name)));
    }
}
