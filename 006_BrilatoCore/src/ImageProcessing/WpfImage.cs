/*
 * Wraps a WPF WriteableBitmap as an IImage so imaging code can reach its back buffer through a
 * pointer, and adds helpers for conversion, saving, copying, scaling and filling. Constructors
 * create a bitmap at the system DPI, read through reflection, or adopt an existing bitmap, or copy
 * the pixels of a 32-bit Image. Pointer access follows a lock/unlock order: the back buffer is
 * touched only between Lock and Unlock, and Unlock marks a dirty rectangle so WPF shows the
 * change. The copy routines move 4-byte pixels, and the part copies step rows by Width pixels.
 */
using ImageUI.WpfControls;
using ImagingCore;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TubeContracts.Imaging;
using Color = System.Drawing.Color;

namespace Brilato.Core.ImageProcessing
{
    public class WpfImage : IImage
    {
        #region Fields

        /// <summary>
        /// Every member reads this bitmap; only the helpers that return new images check it for
        /// null.
        /// </summary>
        private readonly WriteableBitmap m_writeable;

        #endregion

        #region Constructors

        /// <summary>
        /// Bgr32 is the default format, with 4 bytes per pixel, which matches what the IImage lock
        /// reports.
        /// </summary>
        public WpfImage(int width, int height) : this(width, height, PixelFormats.Bgr32)
        {
        }
        
        public WpfImage(int width, int height, PixelFormat pixelFormat)
        {
            m_writeable = new WriteableBitmap(width, height, SystemParametersDpiX, SystemParametersDpiY, pixelFormat, null);
        }

        /// <summary>
        /// Buffer size in bytes including row padding: 100×50 Bgr32 with stride 400 gives 20000.
        /// </summary>
        public int TotalBytes => m_writeable.BackBufferStride * (int)m_writeable.Height;

        public WpfImage(int width, int height, PixelFormat pixelFormat, Color fillColor) : this(width, height, pixelFormat)
        {
            FillImage(fillColor);          
        }

        public WpfImage(int width, int height, Color fillColor) : this(width, height)
        {
            FillImage(fillColor);
        }

        public WpfImage(WriteableBitmap wb)
        {
            m_writeable = wb;
        }

        public WpfImage(Image image) : this(image, PixelFormats.Bgr32)
        {
        }

        public WpfImage(Image image, PixelFormat pixelFormat)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            // Only 32-bit images are accepted, because the pixels are written into the bitmap as
            // raw rows without format conversion.
            if (image.IsGray)
            {
                throw new NotSupportedException("Only 32-bit color images are supported as a WpfImage!");
            }

            var wb = new WriteableBitmap(
                image.Width,
                image.Height,
                SystemParametersDpiX,
                SystemParametersDpiY,
                pixelFormat,
                null);

            ImageToWriteable(image, wb);

            m_writeable = wb;
        }

        #endregion

        #region Static

        public static int SystemParametersDpiX
        {
            get
            {
                // Reads the non-public static DpiX property. If the property is not found,
                // GetProperty returns null and the GetValue call throws.
                var dpiXProperty = typeof(SystemParameters).GetProperty("DpiX",
                    BindingFlags.NonPublic | BindingFlags.Static);
                return (int) dpiXProperty.GetValue(null, null);
            }
        }


        public static int SystemParametersDpiY
        {
            get
            {
                // The vertical value is read from the non-public Dpi property.
                var dpiXProperty = typeof(SystemParameters).GetProperty("Dpi",
                    BindingFlags.NonPublic | BindingFlags.Static);
                return (int) dpiXProperty.GetValue(null, null);
            }
        }

        public static BitmapEncoder BitmapEncoderFromFileName(string fileName)
        {
            BitmapEncoder encoder;
            // The extension match ignores case; any unlisted extension, or none, saves as BMP.
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".png":
                    encoder = new PngBitmapEncoder();
                    break;
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                case ".tif":
                case ".tiff":
                    encoder = new TiffBitmapEncoder();
                    break;
                case ".gif":
                    encoder = new GifBitmapEncoder();
                    break;
                default: // includes .bmp
                    encoder = new BmpBitmapEncoder();
                    break;
            }

            return encoder;
        }

        protected static void ImageToWriteable(Image image, WriteableBitmap wb)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            if (wb == null)
            {
                throw new ArgumentNullException(nameof(wb));
            }

            // The Image's domain rectangle is written at its own offset in the bitmap, reading
            // Stride·Height bytes from the locked data; the Image is unlocked afterwards.
            var data = image.Lock();
            var domain = image.Domain;
            var rect = new Int32Rect(domain.Left, domain.Top, domain.Width, domain.Height);
            wb.WritePixels(rect, data.Scan0, data.Stride * data.Height, data.Stride);
            image.Unlock(data);
        }

        #endregion

        #region Properties

        public int Width => (int)m_writeable.Width;

        public int Height => (int)m_writeable.Height;

        public int Stride => m_writeable.BackBufferStride;

        public PixelFormat PixelFormat => m_writeable.Format;

        public WriteableBitmap Writeable => m_writeable;
        protected WriteableBitmap writeable => m_writeable;

        public bool IsGray => false;

        public System.Drawing.Bitmap Bitmap => m_writeable.ToBitmap();

        #endregion

        #region Methods

        #region Public

        public void Lock() => m_writeable.Lock();

        /// <summary>
        /// Without a rectangle, the whole bitmap is marked dirty before unlocking.
        /// </summary>
        public void Unlock(Int32Rect? rect = default)
        {
            if (!rect.HasValue)
            {
                rect = new Int32Rect(0, 0, (int)m_writeable.Width, (int)m_writeable.Height);
            }
            m_writeable.AddDirtyRect(rect.Value);
            m_writeable.Unlock();
        }

        public void Save(string fileName)
        {
            // A null or empty name saves nothing; FileMode.Create overwrites an existing file.
            if (!String.IsNullOrEmpty(fileName))
            {
                using (var stream = new FileStream(fileName, FileMode.Create))
                {
                    var encoder = BitmapEncoderFromFileName(fileName);
                    encoder.Frames.Add(BitmapFrame.Create(m_writeable));
                    encoder.Save(stream);
                }
            }
        }

        public Image ToImage() => new Image(this);
        
        public void Fill(Image image)
        {
            // Only the size is checked; the image's pixel layout must match the bitmap's format.
            if (image == null || image.Width != Width || image.Height != Height)
            {
                throw new ArgumentException("Source image is null or has wrong dimensions!");
            }

            ImageToWriteable(image, m_writeable);
        }

        #region IImage Members

        IImagePointerData IImage.Lock()
        {
            m_writeable.Lock();
            // BytesPerPixel is reported as 4 whatever the bitmap's format is.
            return new ImagePointerData()
            {
                Width = Width,
                Height = Height,
                ImageStride = Stride,
                Pointer = m_writeable.BackBuffer,
                BytesPerPixel = 4,
            };
        }

        void IImage.UnLock(IImagePointerData ip)
        {
            // Only the area given by the pointer data's width and height is marked dirty.
            m_writeable.AddDirtyRect(new Int32Rect(0, 0, ip.Width, ip.Height));
            m_writeable.Unlock();
        }

        public unsafe void Copy(WpfImage target)
        {
            // Both bitmaps stay locked during the copy, and each is unlocked with a full dirty
            // rectangle. Each row copies this image's Stride bytes and then steps the target by
            // its own stride, so the target needs at least as many rows and a stride no smaller
            // than this one.
            Lock();
            target.Lock();
            var ps = (byte*)Writeable.BackBuffer;
            var pt = (byte*)target.Writeable.BackBuffer;
            for (var row = 0; row < Height; row++)
            {
                Memory.memcpy((IntPtr)pt, (IntPtr)ps, (ulong)Stride);
                ps += Stride;
                pt += target.Stride;
            }
            Unlock();
            target.Unlock();
        }

        public unsafe void CopyPart(WpfImage target, int srcStartX, int srcStartY, int dstStartX, int dstStartY, int partWidth, int partHeight)
        {
            Lock();
            target.Lock();
            // Offsets are counted in 4-byte pixels and rows step by Width: source start (10,2) on
            // width 100 begins at pixel 210. Each row copies partWidth·4 bytes.
            var ps = (int*)Writeable.BackBuffer + srcStartX + srcStartY * Width;
            var pt = (int*)target.Writeable.BackBuffer + dstStartX + dstStartY * target.Width;
            for (var row = 0; row < partHeight; row++)
            {
                Memory.memcpy((IntPtr)pt, (IntPtr)ps, (ulong)partWidth * 4);
                ps += Width;
                pt += target.Width;
            }
            Unlock();
            target.Unlock();
        }

        public unsafe void CopyPartScaledFixedX(WpfImage target, int srcStartX, int srcStartY, int dstStartX, int dstStartY, int partWidth, int partHeight, double scaling, bool dockRight, int startOffsetX, int camWidth)
        {
            // Returns the first source row, clamped at 0, so that the scaled window is centred on
            // the middle of the original span. Start 100, length 50 and scaling 0.5 give mid 125,
            // half-window 12.5 and row 112, so target rows 0..49 read source rows 112..136.
            int GetScaledY(int start, int length, double l)
            {
                var srcMidY = length / 2.0;
                var ixAtMidY = start + srcMidY;
                var srcMidYScaled = srcMidY * l;
                var iyAtMidYScaled = (int)Math.Max(0, ixAtMidY - srcMidYScaled);
                return iyAtMidYScaled;
            }

            var iStartX = srcStartX;
            var iStartY = GetScaledY(srcStartY, partHeight, scaling);

            Lock();
            target.Lock();
            int* pt = (int*)target.Writeable.BackBuffer + dstStartX + dstStartY * target.Width;
            if (dockRight)
            {
                for (var row = 0; row < partHeight; row++)
                {
                    // dockRight reads leftwards from the start column minus startOffsetX and
                    // writes leftwards from dstStartX, so dstStartX is the right edge of the
                    // target part.
                    var ps = (int*)Writeable.BackBuffer + iStartX + (iStartY + (int)(row * scaling)) * Width - startOffsetX;
                    int* tpt = pt;
                    // Scaled offsets truncate toward zero: col -3 at scaling 0.5 reads offset -1.
                    for (var col = 0; col >= -(partWidth - 1); col--)
                    {
                        *tpt = *(ps + (int)(col * scaling)); 
                        tpt--;
                    }
                    pt += target.Width;
                }
            }
            else
            {
                for (var row = 0; row < partHeight; row++)
                {
                    // Otherwise source columns run rightwards from the start column plus
                    // startOffsetX, and each target pixel reads the source pixel at
                    // (int)(col·scaling).
                    var ps = (int*)Writeable.BackBuffer + iStartX + (iStartY + (int)(row * scaling)) * Width + startOffsetX;
                    int* tpt = pt;
                    for (var col = 0; col < partWidth; col++)
                    {
                        *tpt = *(ps + (int)(col * scaling));
                        tpt++;
                    }
                    pt += target.Width;
                }
            }
            Unlock();
            target.Unlock();
        }

        #endregion

        #endregion

        #region Additional Methods

        /// <summary>
        /// The bitmap is cloned, so the new image has its own pixel buffer.
        /// </summary>
        public IImage Clone() => m_writeable == null ? null : new WpfImage(m_writeable.Clone());

        public WpfImage Convert(PixelFormat format)
        {
            if (m_writeable == null)
            {
                return null;
            }

            // A matching format returns a clone rather than this instance, so the result can be
            // changed independently.
            if (m_writeable.Format == format)
            {
                return Clone() as WpfImage;
            }

            if (format == PixelFormats.Indexed1 || format == PixelFormats.Indexed2 ||
                format == PixelFormats.Indexed4 || format == PixelFormats.Indexed8)
            {
                throw new NotSupportedException("Indexed image formats are not supported for conversion");
            }

            // Other formats are converted through FormatConvertedBitmap with no palette and an
            // alpha threshold of 0, then copied into a new writeable bitmap.
            return new WpfImage(new WriteableBitmap(
                new FormatConvertedBitmap(m_writeable, format, null, 0)));
        }

        public WpfImage Crop(Rect rect) => m_writeable == null ? null : new WpfImage(m_writeable.Crop(rect));

        public WpfImage Crop(int x, int y, int width, int height) => m_writeable == null ? null : new WpfImage(m_writeable.Crop(x, y, width, height));

        public WpfImage Rotate180() => m_writeable == null ? null : new WpfImage(m_writeable.Rotate(180));

        public void SetAlpha(byte alpha = 255)
        {
            Lock();
            // Alpha is set across the whole back buffer, stride padding included, and the whole
            // bitmap is then marked dirty.
            Image.SetAlpha(m_writeable.BackBuffer, m_writeable.BackBufferStride * (int)m_writeable.Height, alpha);
            Unlock(null);
        }

        public void DrawImage(WpfImage image)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }

            DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
        }

        public void DrawImage(WpfImage image, Rectangle roi)
        {
            Lock();
            // The back buffer is wrapped as a temporary Image of this size so that Image's drawing
            // routine can paint src into roi; both wrappers are disposed before unlocking.
            using (var dst = new Image(m_writeable.BackBuffer, Width, Height, false, "tempImageFromBuffer"))
            using (var src = new Image(image))
            {
                dst.DrawImage(src, roi);
            }
            Unlock();
        }

        /// <summary>
        /// Each pixel receives the low bytes of the ARGB integer, up to the pixel size, row by row.
        /// </summary>
        public unsafe void FillImage(Color fillColor)
        {
            var rect = new Int32Rect(0, 0, Width, Height);
            var color = fillColor.ToArgb();
            m_writeable.Lock();
            // pitch is bytes per pixel; for formats below 8 bits it is 0 and nothing is written.
            var pitch = m_writeable.Format.BitsPerPixel / 8;
            var count = Math.Min(pitch, 4);
            // On a little-endian machine the ARGB int's bytes lie as B, G, R, A, so Bgr32 and
            // Bgra32 get matching channels. Bgr24 (pitch 3) takes B, G and R, and an 8-bit format
            // takes only the blue byte.
            byte* c = (byte*)&color;
            for (int h = 0; h < Height; ++h)
            {
                byte* p = (byte*)m_writeable.BackBuffer + h * Stride;
                for (int w = 0; w < Width; ++w, p += pitch)
                {
                    for (int b = 0; b < count; ++b)
                    {
                        p[b] = c[b];
                    }
                }
            }
            // The whole image is marked dirty so WPF redraws the fill.
            m_writeable.AddDirtyRect(rect);
            m_writeable.Unlock();
        }

        public WpfImage NewEmpty(bool isTransparent)
        {
            if (isTransparent)
            {
                // Color.Empty is ARGB 0, so the transparent image is Bgra32 with every byte zero.
                return new WpfImage(Width, Height, PixelFormats.Bgra32, Color.Empty);
            }
            // The opaque case keeps this image's format and is not filled, so it holds the new
            // bitmap's initial contents.
            return new WpfImage(Width, Height, m_writeable.Format);
        }

        #endregion
        #endregion
    }
}
