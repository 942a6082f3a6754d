/*
 * Reports whether the image has any pixel that is neither pure black nor pure white by scanning
 * its locked 32-bit pixel data directly; gray images go to IsEmptyGray(0) instead.
 */
using Brilato.Core.ImageProcessing;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core
{
    internal static class ImageExtension
    {
        public static unsafe bool HasZonePixels(this Image me)
        {
            // Only 32-bit ARGB and 8-bit indexed formats are accepted, and any other format throws
            // before anything is locked.
            if (me.Bitmap.PixelFormat != PixelFormat.Format32bppArgb && me.Bitmap.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new NotSupportedException("PixelFormat Format8bppIndexed or Format32bppArgb required.");
            }

            if (me.IsGray)
            {
                return me.IsEmptyGray(0);
            }
            else
            {
                var data = me.Lock();
                var white = 0x00FFFFFF;
                var black = 0x00000000;

                var pt = (int*)data.Scan0;
                for (var y = 0; y < data.Height; y++)
                {
                    for (var x = 0; x < data.Width; x++)
                    {
                        // The mask drops the alpha byte, so a transparent white pixel with value
                        // 0x00FFFFFF still counts as white.
                        double value = *pt & 0x00FFFFFF;
                        if (value != white && value != black)
                        {
                            // The data is unlocked before the early return so the bitmap does not
                            // stay locked.
                            me.Unlock(data);
                            return true;
                        }
                        pt++;
                    }
                }
                me.Unlock(data);
                return false;
            }
        }

    }
}
