/*
 * Converts and copies WPF writeable bitmaps. ToBitmap copies the pixels into a 32-bit ARGB GDI+
 * bitmap. The Rect overload of Crop forwards to the int overload, which clips the rectangle to the
 * bitmap before copying it. Rotate copies through a rotating transform. Each method returns a new
 * bitmap.
 */
using System;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using ImageLockMode = System.Drawing.Imaging.ImageLockMode;
using BitmapData = System.Drawing.Imaging.BitmapData;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageUI.WpfControls
{
    /// <summary>Conversions of WPF writeable bitmaps (32 bits a pixel, as the overlays use them).</summary>
    public static class WriteableBitmapExtensions
    {
        /// <summary>A GDI+ copy of the pixels.</summary>
        public static System.Drawing.Bitmap ToBitmap(this WriteableBitmap source)
        {
            int width = source.PixelWidth, height = source.PixelHeight;
            var bitmap = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // The bytes go straight into the locked GDI+ memory at its stride, with no format
            // conversion, so they line up only when the source also holds 32 bits a pixel.
            source.CopyPixels(new Int32Rect(0, 0, width, height), data.Scan0, data.Stride * height, data.Stride);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// The casts truncate toward zero, so X = 10.7 becomes 10.
        /// </summary>
        public static WriteableBitmap Crop(this WriteableBitmap source, Rect rect)
            => source.Crop((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);

        /// <summary>A copy of the given rectangle, clipped to the bitmap.</summary>
        public static WriteableBitmap Crop(this WriteableBitmap source, int x, int y, int width, int height)
        {
            x = Math.Max(0, x);
            y = Math.Max(0, y);
            // The width is cut at the right edge: in a bitmap 100 wide, x = 80 and width = 50 give
            // width = min(50, 20) = 20.
            width = Math.Min(width, source.PixelWidth - x);
            height = Math.Min(height, source.PixelHeight - y);
            return new WriteableBitmap(new CroppedBitmap(source, new Int32Rect(x, y, width, height)));
        }

        /// <summary>A copy turned by a multiple of 90 degrees.</summary>
        public static WriteableBitmap Rotate(this WriteableBitmap source, int angle)
            => new WriteableBitmap(new TransformedBitmap(source, new RotateTransform(angle)));
    }
}
