/*
 * Pixel filters for images wrapped in nqLockBitmap, with either a Bitmap or an
 * ExclusiveNativeBuffer as source and a Bitmap as mask. Each masked filter locks both images and
 * maps mask pixel (x, y) to source pixel (x + offX, y + offY). It skips mask pixels equal to
 * ZeroColor, changes the matching source pixel by multiply, add, alpha overlay or copy, and then
 * unlocks both images. Each filter returns how many source pixels it changed. The public overloads
 * only wrap their arguments in new nqLockBitmap objects and call an internal worker, which holds
 * all clipping and color arithmetic.
 */
using Native;
using System.Drawing;

namespace Brilato.Core
{
    public static class nqFastBitmapFilter
    {
        /// <summary>
        /// Transparent black: a mask pixel equal to this leaves its source pixel untouched, and any
        /// other mask pixel selects it.
        /// </summary>
        public static readonly Color ZeroColor = Color.FromArgb(0, 0, 0, 0);

        /// <summary>
        /// Scales red, green and blue by the factors and keeps alpha; the cast drops any fraction,
        /// so 0.5 × 201 gives 100.
        /// </summary>
        private static void RGBColorFilter(Bitmap aSrc,
            double r, double g, double b)
        {
            var lockBitmap = new nqLockBitmap(aSrc);

            // Pixel reads and writes happen between LockBits and UnlockBits.
            lockBitmap.LockBits();
            byte A, R, G, B;
            Color pixel;
            for (int y = 0; y < lockBitmap.Height; y++)
            {
                for (int x = 0; x < lockBitmap.Width; x++)
                {
                    pixel = lockBitmap.GetPixel(x, y);
                    A = pixel.A;
                    R = (byte)(pixel.R * r);
                    G = (byte)(pixel.G * g);
                    B = (byte)(pixel.B * b);
                    lockBitmap.SetPixel(x, y, Color.FromArgb(A, R, G, B));
                }
            }
            lockBitmap.UnlockBits();
        }

        /// <summary>
        /// Despite its name, aDst serves as the mask: it is only read, and aSrc is changed in
        /// place.
        /// </summary>
        internal static int _MaskedRGBMultColorFilter(nqLockBitmap aSrc, nqLockBitmap aDst,
                            int aMaskOffX, int aMaskOffY, double r, double g, double b)
        {
            aSrc.LockBits();
            aDst.LockBits();

            byte A, R, G, B;
            Color pixel;

            int nRet = 0;
            // Clipping keeps both images in range. With a mask 100 rows high, a source 80 rows
            // high and aMaskOffY 10, y runs from 0 to 69 and touches source rows 10 to 79.
            int maxY = System.Math.Min(aDst.Height, aSrc.Height - aMaskOffY);
            int maxX = System.Math.Min(aDst.Width, aSrc.Width - aMaskOffX);
            // A negative offset skips leading mask rows or columns: aMaskOffY −5 starts y at 5,
            // which is source row 0.
            int minY = System.Math.Max(0, -aMaskOffY);
            int minX = System.Math.Max(0, -aMaskOffX);

            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    // Only mask pixels that are not transparent black count toward the return
                    // value.
                    if (aDst.GetPixel(x, y) == ZeroColor)
                        continue;

                    nRet++;
                    pixel = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                    A = pixel.A;
                    // Products above 255 saturate at 255, so 200 × 1.5 = 300 becomes 255; alpha is
                    // kept as read.
                    R = (byte)System.Math.Min(255.0, pixel.R * r);
                    G = (byte)System.Math.Min(255.0, pixel.G * g);
                    B = (byte)System.Math.Min(255.0, pixel.B * b);
                    aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(A, R, G, B));
                }
            }

            // Unlocked in the reverse order of locking.
            aDst.UnlockBits();
            aSrc.UnlockBits();

            return nRet;
        }

        public static int MaskedRGBMultColorFilter(Bitmap aSrc, Bitmap aMask,
                            int aMaskOffX, int aMaskOffY, double r, double g, double b)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBMultColorFilter(A, B, aMaskOffX, aMaskOffY, r, g, b);
        }

        public static int MaskedRGBMultColorFilter(ExclusiveNativeBuffer aSrc, Bitmap aMask,
                            int aMaskOffX, int aMaskOffY, double r, double g, double b)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBMultColorFilter(A, B, aMaskOffX, aMaskOffY, r, g, b);
        }

        /// <summary>
        /// Adds signed offsets to each channel of the masked source pixels and keeps alpha.
        /// </summary>
        internal static int _MaskedRGBAddColorFilter(nqLockBitmap aSrc, nqLockBitmap aMask,
            int aMaskOffX, int aMaskOffY, int r, int g, int b)
        {
            aSrc.LockBits();
            aMask.LockBits();

            int A, R, G, B;
            Color pixel;

            int nRet = 0;
            // Same clipping as the multiply filter, so the offset can place the mask partly
            // outside the source.
            int maxY = System.Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maxX = System.Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int minY = System.Math.Max(0, -aMaskOffY);
            int minX = System.Math.Max(0, -aMaskOffX);

            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    if (aMask.GetPixel(x, y) == ZeroColor)
                        continue;

                    nRet++;
                    pixel = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                    A = pixel.A;
                    R = pixel.R + r;
                    // Each sum is clamped to 0..255 in both directions: 250 + 20 gives 255, and 10
                    // − 30 gives 0.
                    R = R < 0 ? 0 : R > 255 ? 255 : R;
                    G = pixel.G + g;
                    G = G < 0 ? 0 : G > 255 ? 255 : G;
                    B = pixel.B + b;
                    B = B < 0 ? 0 : B > 255 ? 255 : B;
                    aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(A, R, G, B));
                }
            }

            aMask.UnlockBits();
            aSrc.UnlockBits();

            return nRet;
        }

        public static int MaskedRGBAddColorFilter(Bitmap aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY, int r, int g, int b)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBAddColorFilter(A, B, aMaskOffX, aMaskOffY, r, g, b);
        }

        public static int MaskedRGBAddColorFilter(ExclusiveNativeBuffer aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY, int r, int g, int b)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBAddColorFilter(A, B, aMaskOffX, aMaskOffY, r, g, b);
        }

        /// <summary>
        /// Blends the overlay's red and green into the masked source pixels and keeps the source's
        /// blue unchanged.
        /// </summary>
        internal static int _MaskedRGBOverlayColorFilterKeepBlueChannel(nqLockBitmap aSrc, nqLockBitmap aMask,
            int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            aSrc.LockBits();
            aMask.LockBits();

            int nRet = 0;
            int maxY = System.Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maxX = System.Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int minY = System.Math.Max(0, -aMaskOffY);
            int minX = System.Math.Max(0, -aMaskOffX);

            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    if (aMask.GetPixel(x, y) == ZeroColor)
                        continue;

                    nRet++;
                    Color pixel = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                    // The overlay alpha sets the weight. A = 128 gives about 0.502, so a source
                    // red of 200 under an overlay red of 0 becomes (int)(0.498 × 200) = 99.
                    double alpha = overlayColor.A / 255.0;
                    double oneMinusAlpha = 1.0 - alpha;
                    int R = (int)(oneMinusAlpha * pixel.R + alpha * overlayColor.R);
                    int G = (int)(oneMinusAlpha * pixel.G + alpha * overlayColor.G);
                    // The three-argument FromArgb makes each written pixel fully opaque, replacing
                    // the source alpha.
                    aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(R, G, (int)pixel.B));
                }
            }

            aMask.UnlockBits();
            aSrc.UnlockBits();

            return nRet;
        }

        /// <summary>
        /// Same alpha blend as the keep-blue variant, applied to all three channels.
        /// </summary>
        internal static int _MaskedRGBOverlayColorFilter(nqLockBitmap aSrc, nqLockBitmap aMask,
                    int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            aSrc.LockBits();
            aMask.LockBits();

            int nRet = 0;
            int maxY = System.Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maxX = System.Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int minY = System.Math.Max(0, -aMaskOffY);
            int minX = System.Math.Max(0, -aMaskOffX);

            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    if (aMask.GetPixel(x, y) == ZeroColor)
                        continue;

                    nRet++;
                    Color pixel = aSrc.GetPixel(x + aMaskOffX, y + aMaskOffY);
                    double alpha = overlayColor.A / 255.0;
                    double oneMinusAlpha = 1.0 - alpha;
                    int R = (int)(oneMinusAlpha * pixel.R + alpha * overlayColor.R);
                    int G = (int)(oneMinusAlpha * pixel.G + alpha * overlayColor.G);
                    int B = (int)(oneMinusAlpha * pixel.B + alpha * overlayColor.B);
                    // Written pixels become opaque here as well.
                    aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, Color.FromArgb(R, G, B));
                }
            }

            aMask.UnlockBits();
            aSrc.UnlockBits();

            return nRet;
        }

        /// <summary>
        /// Bitmap source; each call builds fresh nqLockBitmap wrappers for both arguments.
        /// </summary>
        public static int MaskedRGBOverlayColorFilter(Bitmap aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBOverlayColorFilter(A, B, aMaskOffX, aMaskOffY, overlayColor);
        }

        public static int MaskedRGBOverlayColorFilterKeepBlueChannel(Bitmap aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBOverlayColorFilterKeepBlueChannel(A, B, aMaskOffX, aMaskOffY, overlayColor);
        }

        /// <summary>
        /// ExclusiveNativeBuffer source, wrapped the same way as a Bitmap before the shared worker
        /// runs.
        /// </summary>
        public static int MaskedRGBOverlayColorFilter(ExclusiveNativeBuffer aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBOverlayColorFilter(A, B, aMaskOffX, aMaskOffY, overlayColor);
        }

        public static int MaskedRGBOverlayColorFilterKeepBlueChannel(ExclusiveNativeBuffer aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY, Color overlayColor)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBOverlayColorFilterKeepBlueChannel(A, B, aMaskOffX, aMaskOffY, overlayColor);
        }

        /// <summary>
        /// Copies each mask pixel that is not transparent black, alpha included, onto the offset
        /// source position.
        /// </summary>
        internal static int _MaskedRGBSetColorFilter(nqLockBitmap aSrc, nqLockBitmap aMask,
                                int aMaskOffX, int aMaskOffY)
        {
            aSrc.LockBits();
            aMask.LockBits();

            Color pixel;
            int nRet = 0;
            int maxY = System.Math.Min(aMask.Height, aSrc.Height - aMaskOffY);
            int maxX = System.Math.Min(aMask.Width, aSrc.Width - aMaskOffX);
            int minY = System.Math.Max(0, -aMaskOffY);
            int minX = System.Math.Max(0, -aMaskOffX);

            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    // The mask pixel serves both as the test and as the value written.
                    pixel = aMask.GetPixel(x, y);
                    if (pixel == ZeroColor)
                        continue;

                    nRet++;
                    aSrc.SetPixel(x + aMaskOffX, y + aMaskOffY, pixel);
                }
            }

            aMask.UnlockBits();
            aSrc.UnlockBits();

            return nRet;
        }

        public static int MaskedRGBSetColorFilter(Bitmap aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBSetColorFilter(A, B, aMaskOffX, aMaskOffY);
        }

        /// <summary>
        /// ExclusiveNativeBuffer variant of the copy filter; the mask must still be a Bitmap.
        /// </summary>
        public static int MaskedRGBSetColorFilter(ExclusiveNativeBuffer aSrc, Bitmap aMask,
                                  int aMaskOffX, int aMaskOffY)
        {
            var A = new nqLockBitmap(aSrc);
            var B = new nqLockBitmap(aMask);

            return _MaskedRGBSetColorFilter(A, B, aMaskOffX, aMaskOffY);
        }
    }
}
