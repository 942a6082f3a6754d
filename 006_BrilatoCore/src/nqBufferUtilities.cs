/*
 * Copies pixels from an ExclusiveNativeBuffer into an nqDynamicWriteableBitmap, either as
 * palette-indexed 8-bit or as Bgr32. The bitmap is passed by ref so one instance can be reused.
 * Null makes a new bitmap; otherwise ReArrange reshapes it to the requested size, DPI, format and
 * palette. The buffer then writes its pixels starting at the origin. The cut-off overloads derive
 * width and height from the buffer and forward to the explicit-size overloads.
 */
using Native;
using System.Windows.Media.Imaging;
using TubeUtilities;
using System.Windows.Media;

namespace Brilato.Core
{
    public static class nqBufferUtilities
    {
        /// <summary>
        /// Returns true when a new bitmap was built or when ReArrange reports true. With a null
        /// input buffer it returns false and leaves aOutputBitmap as passed.
        /// </summary>
        public static bool Create8BitIndexedImage(ExclusiveNativeBuffer aInputBuffer, BitmapPalette aBitmapPalette, ref nqDynamicWriteableBitmap aOutputBitmap, int aPixelWidth, int aPixelHeight, double aDpiX, double aDpiY)
        {
            bool createdBitmap = false;
            if (aInputBuffer != null)
            {
                if (aOutputBitmap == null)
                {
                    aOutputBitmap = new nqDynamicWriteableBitmap(aPixelWidth, aPixelHeight, aDpiX, aDpiY, PixelFormats.Indexed8, aBitmapPalette);
                    createdBitmap = true;
                }
                else
                {
                    createdBitmap = aOutputBitmap.ReArrange(aPixelWidth, aPixelHeight, aDpiX, aDpiY, PixelFormats.Indexed8, aBitmapPalette);
                }

                // Runs after either branch, so a reused bitmap is refreshed as well. The write
                // covers the whole requested rectangle from (0,0).
                aInputBuffer.WritePixels1Bpp(aOutputBitmap, 0, 0, aPixelWidth, aPixelHeight, 0);
            }

            return createdBitmap;
        }

        public static bool Create8BitIndexedImage(ExclusiveNativeBuffer aInputBuffer, BitmapPalette aBitmapPalette, ref nqDynamicWriteableBitmap aOutputBitmap, double aDpiX, double aDpiY, int aWidthCutOff)
        {
            // Width is the buffer's used columns minus the cut-off, and height is all used rows.
            // Example: 1024 columns with a cut-off of 16 give an image 1008 pixels wide.
            return Create8BitIndexedImage(aInputBuffer, aBitmapPalette, ref aOutputBitmap, aInputBuffer.ColumnsInUse - aWidthCutOff, aInputBuffer.RowsInUse, aDpiX, aDpiY);
        }

        public static bool CreateBgr32Image(ExclusiveNativeBuffer aInputBuffer, ref nqDynamicWriteableBitmap aOutputBitmap, int aPixelWidth, int aPixelHeight, double aDpiX, double aDpiY)
        {
            bool createdBitmap = false;
            if (aInputBuffer != null)
            {
                if (aOutputBitmap == null)
                {
                    // Bgr32 carries no palette, so null is passed here and to ReArrange.
                    aOutputBitmap = new nqDynamicWriteableBitmap(aPixelWidth, aPixelHeight, aDpiX, aDpiY, PixelFormats.Bgr32, null);
                    createdBitmap = true;
                }
                else
                {
                    createdBitmap = aOutputBitmap.ReArrange(aPixelWidth, aPixelHeight, aDpiX, aDpiY, PixelFormats.Bgr32, null);
                }

                // Uses the same setup-then-write order as the indexed version, here for Bgr32's 32
                // bits per pixel.
                aInputBuffer.WritePixels4Bpp(aOutputBitmap, 0, 0, aPixelWidth, aPixelHeight, 0);
            }

            return createdBitmap;
        }

        public static bool CreateBgr32Image(ExclusiveNativeBuffer aInputBuffer, ref nqDynamicWriteableBitmap aOutputBitmap, double aDpiX, double aDpiY, int aWidthCutOff)
        {
            // Derives width and height the same way as the indexed cut-off overload.
            return CreateBgr32Image(aInputBuffer, ref aOutputBitmap, aInputBuffer.ColumnsInUse - aWidthCutOff, aInputBuffer.RowsInUse, aDpiX, aDpiY);
        }
    }
}
