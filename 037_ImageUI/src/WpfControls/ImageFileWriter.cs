using System.IO;
using System.Windows.Media.Imaging;

namespace ImageUI.WpfControls
{
    public static class ImageFileWriter
    {
        /// <summary>Writes the bitmap to the file as a BMP image (an existing file is replaced).</summary>
        public static void SaveWriteable(WriteableBitmap bitmap, string fileName)
        {
            var encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(fileName))
            {
                encoder.Save(stream);
            }
        }
    }
}
