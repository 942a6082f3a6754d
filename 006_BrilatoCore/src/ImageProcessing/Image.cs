/*
 * Wraps one System.Drawing Bitmap, held in the Bitmap property, and works on it mostly as 8bpp
 * indexed gray or 32bpp ARGB. Constructors fill that bitmap from image files, headerless raw
 * files, external pixel buffers, a ring buffer, a region or another image. The other methods
 * either change it in place or build a new Image from it: kernel filters, thresholding, boundary
 * tracing, pattern matching, differences and comparisons. Pixel work runs through unsafe pointers
 * between Lock or LockBits and the matching Unlock or UnlockBits, so a bitmap must be unlocked
 * before it is locked again, since GDI+ rejects a second lock. Drawing helpers go through
 * Graphics, which GDI+ cannot create on indexed formats, so they need 32bpp images.
 */
using AuxiliaryFunctions;
using ImagingCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Brilato.Core.ImageProcessing
{
    public partial class Image : IDisposable, TubeContracts.Imaging.IImage
    {
        #region members
        /// <summary>
        /// Byte count of one Format32bppArgb pixel. It sizes raw files, steps pointers across 32bpp
        /// rows, and places the alpha byte at offset 3 of each pixel in SetAlpha and Init.
        /// </summary>
        private const int BytesPerPixel32bpp = 4;
        #endregion

        #region enums

        /// <summary>
        /// Chooses the neighbour set used by BoundaryTracing: four edge neighbours, or eight
        /// neighbours including diagonals. TraceBoundary wraps directions modulo 4 or 8 to match.
        /// </summary>
        public enum NeighborhoodRelation
        {
            Connectivity_4,
            Connectivity_8
        }

        /// <summary>
        /// Selects the kernel processor in CreateRankImage. Median, Minimum, AdaptiveLog and
        /// AdaptiveComplex have their own cases. Maximum, and any value outside the enum, falls
        /// into the default branch.
        /// </summary>
        public enum RankOrderProcessingType
        {
            Median,
            Minimum,
            Maximum,
            AdaptiveLog,
            AdaptiveComplex
        }

        #endregion

        #region constructor

        /// <summary>
        /// With both sizes positive, the file is read as a headerless 32bpp raw dump of that size.
        /// Otherwise GDI+ decodes it, and CheckFormat turns any format other than 8bpp indexed or
        /// 32bpp ARGB into 32bpp ARGB. A zero or negative value in either size selects the decoder
        /// path. Name is the file name without folder and extension, so a path ending in scan.png
        /// gives scan.
        /// </summary>
        public Image(string imageFilename, int width = 0, int height = 0)
        {
            FileName = imageFilename;
            Name = Path.GetFileNameWithoutExtension(imageFilename);
            if (width > 0 && height > 0) {
                CreateFromRawFile(imageFilename, width, height);
                return;
            }
            // CheckFormat may dispose the freshly decoded bitmap and return a converted copy, so
            // only its return value is kept.
            Bitmap = CheckFormat(new Bitmap(imageFilename));
        }

        /// <summary>
        /// Creates a blank 32bpp image of the given size, copies the file byte by byte into its
        /// locked pixel buffer, then adopts that image's bitmap as this one's. A 32bpp row has no
        /// padding, so the file's packed rows line up with the bitmap rows without per-row offsets.
        /// The temporary Image is not disposed because its bitmap lives on as Bitmap.
        /// </summary>
        private unsafe void CreateFromRawFile(string fileName, int width, int height)
        {
            // With fillWithBackground false and transparentBackground true, Init returns before
            // writing any pixels, so every byte the loop below covers comes from the file.
            Image raw = new Image(width, height, false, this.Name, false);
            var bitmapData = raw.Lock();
            using (var fs = File.OpenRead(fileName))
            {
                byte* ptr = (byte*)bitmapData.Scan0;

                fs.Seek(0, System.IO.SeekOrigin.Begin);
                // Raw files hold BytesPerPixel32bpp (4) bytes per pixel with no row padding. Example: 100 x 50
                // pixels is 20000 bytes. ReadByte returns -1 at end of file, which becomes 255.
                long iNumBytes = width * height * BytesPerPixel32bpp;
                for (int i = 0; i < iNumBytes; i++)
                {
                    *ptr = (byte)fs.ReadByte();
                    ptr++;
                }
            }
            raw.Unlock(bitmapData);
            Bitmap = raw.Bitmap;
        }

        /// <summary>
        /// Builds the bitmap directly over the caller's memory through the Bitmap constructor that
        /// takes a scan0 pointer. No pixels are copied, so the buffer has to stay valid and unmoved
        /// for as long as this Image is used. Rows are expected at the stride CreateBitmap derives:
        /// width times 4 for 32bpp, or ImageTask.GetStrideGrayFromWidth for 8bpp.
        /// </summary>
        public Image(nint scan0, int width, int height, bool is8bpp, string name = "tempImageFromBuffer")
        {
            CreateBitmap(scan0, width, height, is8bpp);
            Name = name; 
        }

        /// <summary>
        /// seen from top image buffer
        /// wrap around cylinder image buffer
        /// </summary>
        public unsafe Image(nint scan0, int width, int height, long topLine, long rowMask, string name = "ringBufferImage")
            : this(width, height, false, name, false)
        {
            // Init returns before assigning Name when fillWithBackground is false and
            // transparentBackground is true, as in the chained call, so the name has to be set
            // here.
            Name = name; 
            var bitmapData = Lock();
            int* data = (int*)scan0;
            int* target = (int*)bitmapData.Scan0;
            // Unrolls a ring buffer of 32-bit pixels into a plain image. Output row r comes from
            // ring row (r + topLine) & rowMask, so the ring must hold a power-of-two number of
            // rows, with rowMask one less than that count. Example: an 8-row ring, rowMask 7,
            // topLine 6 and height 4 read ring rows 6, 7, 0 and 1. The source has width pixels per
            // row with no padding.
            for (int row = 0; row < height; row++)
            {
                long sourceIndex = width * ((row + topLine) & rowMask);
                int targetIndex = width * row;
                for (int col = 0; col < width; col++)
                {
                    // Copied as whole ints, so all four bytes of a pixel, alpha included, carry
                    // over unchanged.
                    target[targetIndex] = data[sourceIndex];
                    targetIndex++;
                    sourceIndex++;
                }
            }
            Unlock(bitmapData);
        }

        /// <summary>
        /// Takes the given bitmap as it is, without copying it or checking its format. Dispose
        /// later disposes it, so the caller must not dispose it separately while this Image is in
        /// use.
        /// </summary>
        public Image(Bitmap bitmap, string name = "temp")
        {
            Name = name;
            Bitmap = bitmap;           
        }

        /// <summary>
        /// Copies the rectangle into a new bitmap of the same pixel format through Bitmap.Clone,
        /// and leaves the source bitmap with the caller.
        /// </summary>
        public Image(Bitmap bitmap, Rectangle rect, string name = "temp")
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException("bitmap"); 
            }
            Bitmap = bitmap.Clone(rect, bitmap.PixelFormat);
            Name = name;
        }

        /// <summary>
        /// Produces an 8bpp image with background 255 and the region drawn by Region.ToImage.
        /// Without an explicit size, keepOffset decides whether the image starts at the origin or
        /// at the bounding box. Example: bounds at (10, 20) with size 30 x 40 give a 40 x 60 image
        /// with keepOffset, so the region keeps its absolute position, and a 30 x 40 image without
        /// it.
        /// </summary>
        public Image(Region region, bool keepOffset = false, Size? size = null, string name = "fromRegion")
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }
            Name = name; 
            Rectangle bounds = region.BoundingBox;
            if (!size.HasValue)
            {
                size = new Size(keepOffset ? bounds.Right : bounds.Width,
                                keepOffset ? bounds.Bottom : bounds.Height); 
            }
            // CreateBitmap with is8bpp true, so the gray-only check in FromRegion passes.
            CreateBitmap(size.Value.Width, size.Value.Height, true);
            FromRegion(region, keepOffset);
        }
          
        /// <summary>
        /// is8bpp picks Format8bppIndexed with a gray palette, or Format32bppArgb. The two flags
        /// are handled in Init: fillWithBackground paints 255, and transparentBackground decides
        /// whether the alpha pass runs.
        /// </summary>
        public Image(int width, int height,  
                    bool is8bpp,
                    string name, 
                    bool fillWithBackground,
                    bool transparentBackground = true)
        {   
            Init(width,  
                 height,  
                 GetDefaultPixelFormat(is8bpp),
                 name, 
                 fillWithBackground,
                 transparentBackground); 
        }
        
        /// <summary>
        /// Allocates a matching image, 8bpp when the source is gray and 32bpp otherwise, and copies
        /// the pixel bytes in one block. The block length is this image's stride times height, so
        /// the source buffer has to use the same row layout and be at least that long. Both images
        /// are locked through the IImage interface and unlocked afterwards.
        /// </summary>
        public Image(WpfImage wpfImage)
        {
            if (wpfImage == null)
            {
                throw new ArgumentNullException("wpfImage"); 
            }
            bool isGray = wpfImage.IsGray; 
            Init(wpfImage.Width, 
                 wpfImage.Height,
                 isGray ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb, 
                 "fromWpf",  
                 false,
                 false);
            var wpfImagePointerData = ((TubeContracts.Imaging.IImage)wpfImage).Lock();
            var itkImagePointerData = ((TubeContracts.Imaging.IImage)this).Lock();
            ImageTask.CopyImageData(wpfImagePointerData.Pointer, 
                                    itkImagePointerData.Pointer, 
                                    itkImagePointerData.ImageStride * itkImagePointerData.Height);
            ((TubeContracts.Imaging.IImage)wpfImage).UnLock(wpfImagePointerData);
            ((TubeContracts.Imaging.IImage)this).UnLock(itkImagePointerData);   
        }
        #endregion
        #region static functions 

        /// <summary>
        /// Encodes an external pixel buffer to a file without copying it first: the temporary
        /// bitmap reads straight from imagePointer, and the format comes from the file extension.
        /// No gray palette is applied here, so an 8bpp buffer is written with the palette GDI+
        /// gives a new indexed bitmap. A .raw extension is not accepted by FileFormatFromFilename
        /// and throws.
        /// </summary>
        public static void SaveFromBuffer(nint imagePointer, int width, int height, int stride, bool isGray, string fileName)
        {
            PixelFormat pixelFormat = isGray ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb; 
            Bitmap bitmap = new Bitmap(width, height, stride, pixelFormat, imagePointer);
            ImageFormat imageFormat =  FileFormatFromFilename(fileName);
            bitmap.Save(fileName, imageFormat);
        }

        #endregion

        #region methods

        /// <summary>
        /// Rotates or flips the bitmap in place through GDI+. A quarter turn swaps Width and
        /// Height. Nothing happens when there is no bitmap.
        /// </summary>
        public void Rotate(RotateFlipType rotateFlipType)
        {
            Bitmap?.RotateFlip(rotateFlipType);
        }

        /// <summary>
        /// Rotates by hand into a new image and reports the time taken; this image is left
        /// unchanged. Only Rotate90FlipNone, Rotate180FlipNone and Rotate270FlipNone are handled.
        /// Any other value still returns an image with Width and Height swapped but skips every
        /// copy loop. bytesPerPixel lets the same loops copy 1 byte per pixel for gray and 4 for
        /// colour.
        /// </summary>
        public unsafe Image Rotate2(RotateFlipType rotateFlipType, out TimeSpan elapsed)
        {
            Stopwatch sw = new Stopwatch();

            sw.Start(); 
            // A half turn keeps the dimensions; the quarter turns need Height x Width.
            Image rotated = rotateFlipType == RotateFlipType.Rotate180FlipNone ? 
                new Image(Width, Height, IsGray, "temp", false) : 
                new Image(Height, Width, IsGray, "temp", false);
            var rotatedData = rotated.Lock(); 
            BitmapData bitmapData = Lock();
            byte* source = (byte*)bitmapData.Scan0;
            byte* target = (byte*)rotatedData.Scan0;
            int width = Width;
            int height = Height;
            int sourceStride = bitmapData.Stride;
            int targetStride = rotatedData.Stride;
            int bytesPerPixel = IsGray ? 1 : BytesPerPixel32bpp;

            int maxHeight = height - 1;
            int maxWidth = width - 1;
            // Clockwise quarter turn: source row sr, column sc lands in target row sc, column
            // maxHeight - sr. Example: in a 4 x 3 source, pixel (row 0, column 1) goes to target
            // row 1, column 2, the right edge of the new image. Rows are addressed with each
            // image's own stride, so row padding in either buffer does not disturb the mapping.
            if (rotateFlipType == RotateFlipType.Rotate90FlipNone)
            {
                for (int sr = 0; sr < height; sr++)
                {
                    for (int sc = 0; sc < width; sc++)
                    { 
                        for (int b = 0; b < bytesPerPixel; b++)
                        {
                            target[sc * targetStride + (maxHeight  - sr) * bytesPerPixel + b] = source[sr * sourceStride + sc * bytesPerPixel + b];
                        }
                    }
                }
            }
            else if (rotateFlipType == RotateFlipType.Rotate180FlipNone)
            {
                // Half turn: row sr, column sc moves to row maxHeight - sr, column maxWidth - sc,
                // so the top-left pixel becomes the bottom-right one.
                for (int sr = 0; sr < height; sr++)
                {
                    for (int sc = 0; sc < width; sc++)
                    {
                        for (int b = 0; b < bytesPerPixel; b++)
                        {
                            target[(maxHeight - sr) * targetStride + (maxWidth - sc) * bytesPerPixel + b] = source[sr * sourceStride + sc * bytesPerPixel + b];
                        }
                    }
                }
            }
            else if (rotateFlipType == RotateFlipType.Rotate270FlipNone)
            {
                // Counter-clockwise quarter turn: source row r, column c lands in target row
                // maxWidth - c, column r. Example: with width 4, source column 0 becomes target
                // row 3, the bottom row.
                for (int r = 0; r < height; r++)
                {
                    for (int c = 0; c < width; c++)
                    {
                        for (int b = 0; b < bytesPerPixel; b++)
                        {
                            target[(maxWidth - c) * targetStride + r * bytesPerPixel + b] = source[r * sourceStride + c * bytesPerPixel + b];
                        }
                    }
                }
            }
            Unlock(bitmapData);
            rotated.Unlock(rotatedData);
            sw.Stop(); 
            elapsed = sw.Elapsed;
            return rotated; 
        }

        /// <summary>
        /// Same result as Rotate with Rotate180FlipNone. Skipped when there is no bitmap.
        /// </summary>
        public void Rotate180()
        {
            Bitmap?.RotateFlip(RotateFlipType.Rotate180FlipNone);
        }

        /// <summary>
        /// Flips left and right in place.
        /// </summary>
        public void MirrorX()
        {
            Bitmap?.RotateFlip(RotateFlipType.RotateNoneFlipX);
        }

        /// <summary>
        /// Rotate180FlipX is a half turn followed by a horizontal flip, which comes to a
        /// top-to-bottom flip.
        /// </summary>
        public void MirrorY()
        {
            Bitmap?.RotateFlip(RotateFlipType.Rotate180FlipX);
        }

        /// <summary>
        /// Leaves 8bpp indexed and 32bpp ARGB bitmaps as they are and returns the same instance.
        /// Any other format is redrawn into a new 32bpp ARGB bitmap and the original is disposed,
        /// so callers must use only the returned bitmap afterwards. An 8bpp bitmap keeps whatever
        /// palette it came with; the gray palette is not applied here.
        /// </summary>
        public static Bitmap CheckFormat(Bitmap orig)
        {
            if (orig == null)
            {
                throw new ArgumentNullException("orig"); 
            }

            if (orig.PixelFormat == PixelFormat.Format8bppIndexed ||
                orig.PixelFormat == PixelFormat.Format32bppArgb)
            {   // return immediately if monochrome or ordinary RGB 
                return orig;
            }

            // convert to 32 bit ARGB
            Bitmap bmp = new Bitmap(orig.Width, orig.Height, PixelFormat.Format32bppArgb);
            using (Graphics gfx = Graphics.FromImage(bmp))
            {
                gfx.DrawImage(orig, new Rectangle(0, 0, bmp.Width, bmp.Height));
            }

            // dispose old image
            orig.Dispose();
            return bmp;
        }

        /// <summary>
        /// Writes grayValue through ImageTask.FillImageData over stride times height bytes, so row
        /// padding is included. Does nothing when there is no bitmap.
        /// </summary>
        public void Clear(int grayValue = 0)
        {
            if (Bitmap == null)
            {
                return; 
            }
            var bitmapData = Lock();
            ImageTask.FillImageData(bitmapData.Scan0, grayValue, bitmapData.Stride * bitmapData.Height);
            Unlock(bitmapData);
        }

        /// <summary>
        /// Creates the bitmap and applies the background flags. Fill false with transparent true
        /// leaves the bitmap as created and returns before Name is set. Fill true paints every byte
        /// 255; with transparent false it returns there, also before Name is set. Fill false with
        /// transparent false runs only the alpha pass. Fill true with transparent true fills, runs
        /// the alpha pass and sets Name. The finally block unlocks the bitmap even on the early
        /// return inside try.
        /// </summary>
        private unsafe void Init(int width, int height,
                                PixelFormat pixelFormat,
                                string name, 
                                bool fillWithBackground,
                                bool transparentBackground)
        {  
            CreateBitmap(width, height, pixelFormat);
            if (!fillWithBackground & transparentBackground)
            {
                return; 
            }
            // Locked with the requested pixelFormat, which is the one CreateBitmap just used.
            BitmapData bmData = Bitmap.LockBits(Domain,
                                                ImageLockMode.ReadWrite, pixelFormat);
            try
            {
                if (fillWithBackground)
                {
                    ImageTask.FillImageData(bmData.Scan0, 255, bmData.Stride * bmData.Height);  
                    if (!transparentBackground)
                    {
                        return;
                    }
                }
                byte* ptrDest = (byte*)bmData.Scan0;
    
                // Writes 255 into byte 3 of every 4-byte group, the alpha byte of a 32bpp pixel.
                // An 8bpp image has no alpha byte and is left as it is.
                int n = 3;
                while (pixelFormat != PixelFormat.Format8bppIndexed && n < bmData.Stride * bmData.Height)
                {
                    ptrDest[n] = 255;
                    n += 4;
                } 
            }
            finally
            {
               Bitmap.UnlockBits(bmData);
            }
            Name = name; 
        }

        /// <summary>
        /// Draws the whole of image at the top-left corner, at its own size.
        /// </summary>
        public void DrawImage(Image image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            DrawImage(image, new Rectangle(new Point(), image.Size));
        }
    
        /// <summary>
        /// Draws image scaled into rect through GDI+. Graphics.FromImage cannot open an indexed
        /// bitmap, so this image needs a 32bpp format; the drawn image may be gray.
        /// </summary>
        public void DrawImage(Image image, Rectangle rect)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
         
            using (Graphics gr = Graphics.FromImage(Bitmap))
            {
                gr.DrawImage(image.Bitmap, rect);
            }
        }

        /// <summary>
        /// Gray images only. Pixels with value 0 form the region.
        /// </summary>
        public Region ToRegion()
        {
            if (!IsGray)
            {
                throw new System.InvalidOperationException("Regions can only be read from 8bpp image format!");
            }
            return ToRegion(0);
        }

        /// <summary>
        /// Passes the colour's packed ARGB value as the value to match; opaque red, for example,
        /// becomes 0xFFFF0000.
        /// </summary>
        public Region ToRegion(Color color)
        {
            return ToRegion((uint)color.ToArgb());
        }

        /// <summary>
        /// Builds the region from pixels equal to grayValue, with no format check here. The locked
        /// buffer, stride, size and IsGray go to Region, with x limits 0 and int.MaxValue so no
        /// column is cut off. The bitmap is unlocked as soon as Region has been built.
        /// </summary>
        public Region ToRegion(uint grayValue)
        {
            var bitmapData = Lock();
            Region region = new Region(bitmapData.Scan0, bitmapData.Stride,
                                        bitmapData.Width, bitmapData.Height,
                                        grayValue, minX: 0, maxX: int.MaxValue, IsGray);
            Unlock(bitmapData);
            return region;
        }

        /// <summary>
        /// Clears the whole buffer to 255 first, so afterwards only the region's pixels differ from
        /// background. keepOffset is passed on to Region.ToImage. Gray images only.
        /// </summary>
        public void FromRegion(Region region, bool keepOffset = false)
        {
            if (region == null)
            {
                throw new ArgumentNullException("region");
            }

            if (!IsGray)
            {
                throw new System.InvalidOperationException("Regions can only be drawn to 8bpp image format!");
            }

            var bitmapData = Lock();
            ImageTask.FillImageData(bitmapData.Scan0, 255, bitmapData.Stride * bitmapData.Height);
            region.ToImage(bitmapData.Scan0, bitmapData.Stride, bitmapData.Width, bitmapData.Height, keepOffset);
            Unlock(bitmapData);
        }

        /// <summary>
        /// Counts pixels in rect whose byte differs from background; the default rect is the whole
        /// image. The rectangle is not clipped, so it has to lie inside the image.
        /// </summary>
        public unsafe int CountForeground(Rectangle? rect = null, byte background = 255)
        {
            if (!IsGray)
            {
                throw new System.InvalidOperationException("This operation is only valid for gray scale images!"); 
            }

            if (rect == null)
            {
                rect = new Rectangle(0, 0, Width, Height); 
            }
            int count = 0;
            Rectangle r = rect.Value;
            var bitmapData = Lock();
            byte* ptr = (byte*)bitmapData.Scan0 + r.Top * bitmapData.Stride + r.Left; 
            for (int row = r.Top; row < r.Bottom; row++)
            {
                for (int column = r.Left; column < r.Right; column++)
                {
                    if (*ptr != background)
                    {
                        count++; 
                    }
                    ptr++;
                }
                // Skips the rest of the row, padding included. Example: stride 12 and a rect 5
                // wide add 7 bytes, which reaches column r.Left of the next row.
                ptr += bitmapData.Stride - (r.Right - r.Left);   
            }
            Unlock(bitmapData);
            return count; 
        }

        /// <summary>
        /// Same walk as CountForeground, but stops at the first pixel that differs from background
        /// and unlocks before that early return.
        /// </summary>
        public unsafe bool HasForeground(Rectangle? rect = null, byte background = 255)
        {
            if (!IsGray)
            {
                throw new System.InvalidOperationException("This operation is only valid for gray scale images!");
            }

            if (rect == null)
            {
                rect = new Rectangle(0, 0, Width, Height);
            }
             
            Rectangle r = rect.Value;
            var bitmapData = Lock();
            byte* ptr = (byte*)bitmapData.Scan0 + r.Top * bitmapData.Stride + r.Left;
            for (int row = r.Top; row < r.Bottom; row++)
            {
                for (int column = r.Left; column < r.Right; column++)
                {
                    if (*ptr != background)
                    {
                        Unlock(bitmapData); 
                        return true;
                    }
                    ptr++;
                }
                ptr += bitmapData.Stride - (r.Right - r.Left);
            }
            Unlock(bitmapData);
            return false;
        }

        /// <summary>
        /// Turns a gray mask into a 32bpp colour mask: background pixels become 0, fully
        /// transparent black, and all others get maskColor. numForegroundPixel counts the coloured
        /// pixels. This image is read one byte per pixel, so it is expected to be 8bpp. The
        /// result's 32bpp rows have no padding, so maskPtr runs on without a row skip.
        /// </summary>
        public unsafe Image ToColorMask(Color maskColor, out int numForegroundPixel, byte background = 255)
        {
            Image colorMask = new Image(Width, Height, false, "colorMask", false);
            var bitmapData = colorMask.Lock();
            var ownData = Lock();
            numForegroundPixel = 0;
            byte* ptr = (byte*)ownData.Scan0;
            int* maskPtr = (int*)bitmapData.Scan0; 
            for (int row = 0; row < ownData.Height; row++)
            {
                for (int column = 0; column < ownData.Width; column++)
                {
                    if (*ptr == background)
                    {
                        *maskPtr = 0; 
                    }
                    else
                    {
                        *maskPtr = maskColor.ToArgb();
                        numForegroundPixel++; 
                    }
                    ptr++;
                    maskPtr++;
                }
                ptr += ownData.Stride - ownData.Width;
            }
            Unlock(ownData);
            colorMask.Unlock(bitmapData);
            return colorMask; 
        }

        /// <summary>
        /// True when every pixel equals background, false at the first one that differs. An image
        /// with no pixels counts as empty.
        /// </summary>
        public unsafe bool IsEmptyGray(byte background = 255)
        {
            if (!IsGray)
            {
                throw new System.InvalidOperationException("Operation can not be applied to gray scale image!");
            }

            var bitmapData = Lock(); 
            byte* ptr = (byte*)bitmapData.Scan0;
            for (int row = 0; row < bitmapData.Height; row++)
            {
                for (int column = 0; column < bitmapData.Width; column++)
                {
                    if (*ptr != background)
                    {
                        Unlock(bitmapData); 
                        return false;
                    }
                    ptr++;
                }
                ptr += bitmapData.Stride - bitmapData.Width; 
            }
            Unlock(bitmapData); 
            return true; 
        }

        /// <summary>
        /// Shifts gray values or colour channels down by 128; see ToSignedUnsigned.
        /// </summary>
        public void ToSigned()
        {
            ToSignedUnsigned(true); 
        }

        /// <summary>
        /// Shifts them up by 128, which undoes ToSigned.
        /// </summary>
        public void ToUnsigned()
        {
            ToSignedUnsigned(false); 
        }

        private unsafe void ToSignedUnsigned(bool isSigned)
        {
            if (Bitmap == null)
            {
                return; 
            }
            // Shifts every gray byte and color channel (not alpha) by 128, wrapping modulo 256, which
            // flips the meaning of the top bit. Example: ToSigned maps 200 to 72 and 0 to 128.
            int delta = isSigned ? -128 : 128;
          
            var ownData = Lock();
            // The gray loop walks the whole stride, so padding bytes are shifted as well.
            if (IsGray)
            {
                byte* ownPtr = (byte*)ownData.Scan0;
                for (int row = 0; row < Height; row++)
                {
                    for (int col = 0; col < ownData.Stride; col++)
                    {
                        int b = ((*ownPtr) + delta); 
                        *ownPtr = (byte)b;
                        ownPtr++;
                    }
                }
            }
            else
            {
                int* ownPtr = (int*)ownData.Scan0;

                for (int row = 0; row < Height; row++)
                {
                    for (int col = 0; col < Width; col++)
                    {
                        byte r = (byte)(*ownPtr >> 16);
                        byte g = (byte)(*ownPtr >> 8);
                        byte b = (byte)(*ownPtr);
                        int rs = r + delta;
                        int gs = g + delta;
                        int bs = b + delta;
                        *ownPtr = (*ownPtr & unchecked((int)0xFF000000)) + (((Byte)rs) << 16) + (((Byte)gs) << 8) + (Byte)bs;
                        ownPtr++;
                    }
                }
            }
            Unlock(ownData); 
        }

        /// <summary>
        /// Picks the format from is8bpp and allocates a new bitmap that this Image holds.
        /// </summary>
        private void CreateBitmap(int width, int height, bool is8bpp)
        {
            CreateBitmap(width, height,  
                         GetDefaultPixelFormat(is8bpp));
        }

        /// <summary>
        /// The two pixel formats this class works with: 8bpp indexed for gray, 32bpp ARGB for
        /// colour.
        /// </summary>
        private static PixelFormat GetDefaultPixelFormat(bool is8bpp)
        {
            return is8bpp ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb;
        }
        
        /// <summary>
        /// Wraps existing memory rather than allocating. The stride has to match the buffer's real
        /// row pitch: width times 4 for 32bpp, and ImageTask.GetStrideGrayFromWidth for 8bpp.
        /// </summary>
        private void CreateBitmap(nint scan0, int width, int height, bool is8bpp)
        {
            int stride = is8bpp ? ImageTask.GetStrideGrayFromWidth(width) : width * 4;
            PixelFormat pixelFormat = GetDefaultPixelFormat(is8bpp);
            Bitmap = new Bitmap(width, height, stride, pixelFormat, scan0);
            // A new indexed bitmap carries a GDI+ default palette, so the gray ramp is set to make
            // index i show as gray i.
            if (pixelFormat == PixelFormat.Format8bppIndexed)
            {
                CreatePalette(Bitmap);
            }
        }

        private void CreateBitmap(int width, int height, PixelFormat pixelFormat)
        {
            Bitmap = new Bitmap(width, height, pixelFormat);
            if (pixelFormat == PixelFormat.Format8bppIndexed)
            {
                CreatePalette(Bitmap);
            }
        }

        #endregion
        #region properties

        /// <summary>
        /// Full-image rectangle, the usual LockBits area. Domain, Width, Height, Size and IsGray
        /// all read Bitmap, so they throw NullReferenceException when no bitmap is set.
        /// </summary>
        public Rectangle Domain { get { return new Rectangle(0, 0, Bitmap.Width, Bitmap.Height); } }
        
        public int Width => Bitmap.Width;
        
        public int Height => Bitmap.Height;
        
        public Size Size => Bitmap.Size; 

        public string FileName { get; private set; }   

        public string Name { get; private set; }     

        /// <summary>
        /// The public setter replaces the bitmap without disposing the previous one.
        /// </summary>
        public Bitmap Bitmap { get; set; }

        #endregion
        #region conversion functions
        /// <summary>
        /// Only Format8bppIndexed counts as gray; every other format takes the colour paths.
        /// </summary>
        public bool IsGray => Bitmap.PixelFormat == PixelFormat.Format8bppIndexed;
        #endregion  

        #region Save

        /// <summary>
        /// Maps the extension, compared in lower case, to a GDI+ encoder format. .jpg and .jpeg
        /// share JPEG, and .tif and .tiff share TIFF. Any other extension, including .raw or none
        /// at all, throws InvalidDataException.
        /// </summary>
        public static ImageFormat FileFormatFromFilename(string filename)
        {
            string ext = Path.GetExtension(filename).ToLower(); 
            ImageFormat imageFormat; 
            switch (ext)
            {
                case ".bmp":
                    imageFormat = ImageFormat.Bmp;
                    break;
                case ".png":
                    imageFormat = ImageFormat.Png;
                    break;
                case ".jpg":
                case ".jpeg":
                    imageFormat = ImageFormat.Jpeg;
                    break;
                case ".tif":
                case ".tiff":
                    imageFormat = ImageFormat.Tiff;
                    break;
                case ".gif":
                    imageFormat = ImageFormat.Gif;
                    break;
                case ".wmf":
                    imageFormat = ImageFormat.Wmf;
                    break;
                default:
                    {
                        throw new InvalidDataException
                            (string.Format
                             ("The specified file extension '" + ext + "' could not be resolved as a valid image file type!"));
                    }
            }
            return imageFormat;
        }

        /// <summary>
        /// A .raw extension, in any letter case, writes the pixel bytes with no header. Any other
        /// extension goes to the GDI+ encoder picked by FileFormatFromFilename.
        /// </summary>
        public void Save(string filename)
        {
            if (Path.GetExtension(filename).ToLower() == ".raw")
            {
                SaveAsRawFile(filename); 
            }
            else 
            { 
                Bitmap.Save(filename, FileFormatFromFilename(filename));
            }
        }

        /// <summary>
        /// Dumps the locked pixel bytes to a file with no header. Colour images write width x
        /// height x 4 bytes, which is the whole buffer because 32bpp rows carry no padding. Gray
        /// images write stride times height, padding included; for example 10 pixels wide and 5
        /// high gives stride 12 and 60 bytes. The raw-file constructor reads 4 bytes per pixel, so
        /// only the 32bpp form matches its layout.
        /// </summary>
        public unsafe void SaveAsRawFile(string filename)
        {
            int numberOfBytes = Width * Height * BytesPerPixel32bpp;
            var bitmapData = Lock();
            if (IsGray)
            {
                numberOfBytes = bitmapData.Stride * Height;
            }
            byte[] imageData = new byte[numberOfBytes];
            byte* bytePtr = (byte*)bitmapData.Scan0;
            int index = 0;
            while (index < numberOfBytes)
            {
                imageData[index] = *bytePtr;
                index++;
                bytePtr++;
            }
            File.WriteAllBytes(filename, imageData);
            Unlock(bitmapData);
        }

        /// <summary>
        /// The encoder format comes from the caller, not from the file extension.
        /// </summary>
        public void SaveViaMemoryStream(string filename, ImageFormat format)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Encoding into memory first means an encoder failure leaves the file untouched.
                // Create then truncates an existing file before the new image is written.
                Bitmap.Save(memoryStream, format);
                byte[] buffer = memoryStream.ToArray();
                using (FileStream fileStream = File.Open(filename, FileMode.Create))
                {
                    fileStream.Write(buffer, 0, buffer.Length);
                }
            } 
        }
    
        /// <summary>
        /// Copies rectangle into a new Image of the same pixel format; the rectangle has to lie
        /// inside the bitmap for Bitmap.Clone to succeed.
        /// </summary>
        public Image Crop(Rectangle rectangle, string name = "temp")
        {
            return new Image(Bitmap.Clone(rectangle, Bitmap.PixelFormat),name);
        }

        /// <summary>
        /// Same as the other Crop, but lets Bitmap.Clone convert the pixels to pixelFormat.
        /// </summary>
        public Image Crop(Rectangle rectangle, PixelFormat pixelFormat, string name = "temp")
        {
            return new Image(Bitmap.Clone(rectangle, pixelFormat), name);
        }

        /// <summary>
        /// Copies the bitmap into a new native buffer of 4 bytes per pixel whose width is rounded
        /// up to a multiple of byteAlignment. Example: width 1001 with byteAlignment 16 steps up to
        /// 1008. A byteAlignment of 0 or less keeps the width.
        /// </summary>
        public Native.ExclusiveNativeBuffer ToBuffer(int byteAlignment = 0)
        {
            int width = Bitmap.Width;
            if (byteAlignment > 0)
            {
                while ((width % byteAlignment) > 0)
                {
                    width++;
                }
            }
            Native.ExclusiveNativeBuffer buffer = new Native.ExclusiveNativeBuffer("ToBuffer", width, Bitmap.Height,
                                                                     4,
                                                                     false, false, true);
            buffer.FromBitmap(Bitmap, false);
            return buffer;
        }

        /// <summary>
        /// Same as ToBuffer, but with 1 byte per pixel for gray images and 4 otherwise.
        /// </summary>
        public Native.ExclusiveNativeBuffer ToBufferUsePixelFormat(int byteAlignment = 0)
        {
            int width = Bitmap.Width;
            if (byteAlignment > 0)
            {
                while ((width % byteAlignment) > 0)
                {
                    width++;
                }
            }
            Native.ExclusiveNativeBuffer buffer = new Native.ExclusiveNativeBuffer("ToBuffer", width, Bitmap.Height,
                                                                      IsGray ? 1 : 4,
                                                                      false, false, true);
            buffer.FromBitmap(Bitmap, false);
            return buffer;
        }

        /// <summary>
        /// Fills an existing buffer from the bitmap. A null buffer is ignored.
        /// </summary>
        public void ToBuffer(Native.ExclusiveNativeBuffer buffer)
        {
            buffer?.FromBitmap(Bitmap, false);
        }

        #endregion

        #region dispose
        /// <summary>
        /// Disposes the bitmap when there is one. A bitmap built over an external pointer does not
        /// free that memory; the pointer stays the caller's.
        /// </summary>
        public void Dispose()
        {
            Bitmap?.Dispose(); 
        }
        #endregion

        #region image function 
        /// <summary>
        /// Paints targetImage with two colours: targetBackgroundColor where this image's pixel
        /// equals sourceBackgroundColor exactly, alpha included, and targetForegroundColor
        /// everywhere else. Both images are read as packed 32-bit pixels without row skips. Both
        /// therefore need 32bpp, and targetImage needs the same width and at least the same height.
        /// </summary>
        public unsafe void PaintForegroundBackground(Image targetImage,
                                                    Color sourceBackgroundColor, 
                                                    Color targetBackgroundColor,
                                                    Color targetForegroundColor)
        {
            if (targetImage == null)
            {
                throw new System.ArgumentNullException("targetImage");
            }
            var thisData = Lock(); 
            var targetData = targetImage.Lock(); 
            int* thisPtr = (int*)thisData.Scan0;
            int* targetPtr = (int*)targetData.Scan0;
            for (int row = 0; row < thisData.Height; row++)
            {
                for (int col = 0; col < thisData.Width; col++)
                {
                    if (*thisPtr == sourceBackgroundColor.ToArgb())
                    {
                        *targetPtr = targetBackgroundColor.ToArgb(); 
                    }
                    else
                    {
                        *targetPtr = targetForegroundColor.ToArgb();
                    }
                    thisPtr++;
                    targetPtr++; 
                }
            }
            Unlock(thisData); 
            targetImage.Unlock(targetData); 
        }

        /// <summary>
        /// Wraps the colour in a brush that is disposed after the fill.
        /// </summary>
        public void Fill(Color color)
        {
            using (SolidBrush br = new SolidBrush(color))
            {
                Fill((Brush)br); 
            }
        }

        /// <summary>
        /// Fills the whole image through GDI+. Skipped when there is no bitmap, and only possible
        /// on non-indexed formats, since Graphics.FromImage refuses indexed ones.
        /// </summary>
        public void Fill(Brush fillBrush)
        {
            if (Bitmap == null)
            {
                return; 
            }
            using (Graphics g = Graphics.FromImage(Bitmap))
            {
                g.FillRectangle(fillBrush, new Rectangle(0, 0, Width, Height));
            }
        }

        /// <summary>
        /// Runs a binary predicate over the 3 x 3 neighbourhood of every pixel of an 8bpp image.
        /// The neighbourhood comes from GetKernelMirrorOnBoundary in row order with the centre at
        /// index 4, so edge pixels see mirrored neighbours. A true result writes 0 (foreground) and
        /// false writes 255 (background) into a new gray image named operationName.
        /// </summary>
        public unsafe Image BinaryProcess(System.Func<byte[], bool> binaryProcessing,
                                         string operationName)
        {
            if (binaryProcessing == null)
            {
                throw new ArgumentNullException("binaryProcessing");
            }
            Bitmap src = Bitmap;
            if (src.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new NotSupportedException("Bitmap pixel format must be 8bpp!"); 
            }
            // The destination gets its own gray palette; writing pixels through LockBits does not
            // set one.
            Bitmap dst = new Bitmap(src.Width, src.Height, PixelFormat.Format8bppIndexed);
            CreatePalette(dst); 
            Rectangle domain = Domain;
            BitmapData bitmapDataSrc = src.LockBits(domain, ImageLockMode.ReadOnly, src.PixelFormat);
            BitmapData bitmapDataDst = dst.LockBits(domain, ImageLockMode.WriteOnly, dst.PixelFormat);
            byte* ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
            byte* ptrDstImg = (byte*)bitmapDataDst.Scan0; 
            byte* srcPtr = ptrSrcImg;
            byte* dstPtr = ptrDstImg;
            
            for (int y = 0; y < domain.Height; y++)
            {
                for (int x = 0; x < domain.Width; x++)
                {
                    // &srcPtr[x] points at the centre pixel; x and y tell the helper which
                    // neighbours fall outside the image and need mirroring.
                    byte[] kernel = GetKernelMirrorOnBoundary(&srcPtr[x], 3, bitmapDataSrc.Stride, 1,
                                                              x, y, bitmapDataSrc.Width, bitmapDataSrc.Height);
                    if (binaryProcessing(kernel))
                    {
                        dstPtr[x] = 0; 
                    }
                    else
                    {
                        dstPtr[x] = 255;
                    }
                }
                srcPtr += bitmapDataSrc.Stride;
                dstPtr += bitmapDataDst.Stride;
            }
            src.UnlockBits(bitmapDataSrc);
            dst.UnlockBits(bitmapDataDst);
            return new Image(dst, operationName); 
        }

        /// <summary>
        /// Copies the whole bitmap in its own format, and for 8bpp images rebuilds the gray palette
        /// on the copy.
        /// </summary>
        public Image Clone(string name = "temp")
        {
            Bitmap bmp = Bitmap.Clone(Domain, Bitmap.PixelFormat);
            if (IsGray)
            {
                CreatePalette(bmp);
            }
            return new Image(bmp, name);     
        }

        /// <summary>
        /// Draws this bitmap onto copy's bitmap at the origin through GDI+, so copy must have a
        /// non-indexed format. Pixels of copy outside the drawn area stay as they were.
        /// </summary>
        public void CopyTo(Image copy)
        {
            if (copy == null)
            {
                throw new ArgumentNullException("copy"); 
            }
            using (Graphics g = Graphics.FromImage(copy.Bitmap))
            {
                g.DrawImage(Bitmap, new Point()); 
            }
        }

        /// <summary>
        /// Copies this image's full area into target through CopyFromColored.
        /// </summary>
        public void CopyToColored(Image target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            CopyToColored(target.Bitmap);
        }

        /// <summary>
        /// Wraps bmp in a temporary Image that shares it without copying, then copies this image's
        /// full domain into it at the same position.
        /// </summary>
        public void CopyToColored(Bitmap bmp)
        {
            if (bmp == null)
            {
                throw new ArgumentNullException("bmp");
            }
            Rectangle roi = Domain; 
            Image real = new Image(bmp, "temp");
            CopyToColored(real, roi, roi);
        }

        /// <summary>
        /// Locks this image and lets target pull the pixels. Width is passed as the source row
        /// length in pixels, which matches the buffer because 32bpp rows have no padding.
        /// </summary>
        public void CopyToColored(Image target, Rectangle sourceRect, Rectangle targetRect)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }
            var bitmapData = Lock();  
            target.CopyFromColored(bitmapData.Scan0, sourceRect, targetRect, Width);
            Unlock(bitmapData);
        }

        /// <summary>
        /// Writes this image's pixels into caller memory at imagePointer. The lock is held only to
        /// read the stride. A temporary bitmap over imagePointer then uses that stride with this
        /// image's size and format, so the memory has to hold Height rows of that stride.
        /// </summary>
        public void CopyToColored(nint imagePointer)
        {
            var bitmapData = Lock();
            Bitmap tempImg = new Bitmap(Width, Height, bitmapData.Stride, Bitmap.PixelFormat, imagePointer);
            Unlock(bitmapData);
            CopyToColored(tempImg);
        }

        /// <summary>
        /// Copies 32-bit pixels from an external buffer into this image. The source is addressed
        /// with sourceWidth pixels per row, the target with Width, and both start at their
        /// rectangle's top-left corner. Each of the sourceRect.Height rows copies sourceWidth
        /// pixels; targetRect supplies only the start position. Example: sourceRect at (0, 0) and
        /// targetRect at (5, 2) place source row 0 at target row 2, column 5.
        /// </summary>
        public unsafe void CopyFromColored(nint imagePointer, Rectangle sourceRect, Rectangle targetRect, int sourceWidth)
        { 
            Stopwatch sw = new Stopwatch();
            sw.Start();
            var bitmapData = Lock(); 
            int* bytePtrSource = (int*)imagePointer + sourceRect.Y * sourceWidth + sourceRect.X;
            int* bytePtrTarget = (int*)bitmapData.Scan0 + targetRect.Y * Width + targetRect.X;

            int* ptr1 = bytePtrSource;
            int* ptr2 = bytePtrTarget;

            ulong toCopyLine = (ulong)sourceWidth * 4;  
            for (int row = 0; row < sourceRect.Height; row++)
            {
                ImagingCore.Memory.memcpy(new System.IntPtr(ptr2), new System.IntPtr(ptr1), toCopyLine);
                ptr1 += sourceWidth;
                ptr2 += Width;
            }
      
            Unlock(bitmapData);
            sw.Stop(); 
        } 
        
        /// <summary>
        /// Allocates a bitmap of the same size and format without copying pixels. Gray images get
        /// the gray palette.
        /// </summary>
        public Image NewEmpty(string name = "temp")
        {
            Bitmap bmp = new Bitmap(Bitmap.Width, Bitmap.Height, Bitmap.PixelFormat);
            if (IsGray)
            {
                CreatePalette(bmp);
            }
            return new Image(bmp, name);  
        }

        /// <summary>
        /// Gray-only front end to RunImageTask, with a gray target of this image's size.
        /// </summary>
        public ImageProcessingResult RunBinaryTask(BinaryImageTask task, string targetImageName)
        {
            if (Bitmap.PixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new System.NotSupportedException("Bitmap pixel format must be 8bpp!");
            }
            return RunImageTask(task, targetImageName, Width, Height, true); 
        }

        /// <summary>
        /// Runs task from this image's locked pixels into a newly created target of the given size
        /// and format. With ignoreTarget set, it passes IntPtr.Zero as the target instead. A task
        /// that changes its source works on a clone, which is disposed afterwards, so this image
        /// stays unchanged. The returned result carries task's ProcessingResult; ResultImage is set
        /// only when that result succeeded, and it is null when ignoreTarget is set.
        /// </summary>
        public ImageProcessingResult RunImageTask(ImageTask task,
                                                  string targetImageName,
                                                  int targetWidth, 
                                                  int targetHeight,
                                                  bool targetIsGray,
                                                  bool ignoreTarget = false)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task"); 
            }
            ImageProcessingResult ret = new ImageProcessingResult();
            Rectangle domain = Domain;

            Image targetImage = null;

            if (!ignoreTarget)
            {
                // The target name joins this image's name and targetImageName with an underscore,
                // for example scan_binary.
                targetImage = new Image(targetWidth, targetHeight, targetIsGray, $"{Name}_{targetImageName}", false); 
            }
            
            // execute some task which changes only source image. If change is not needed the extra clone can be avoided 
            Image modifiedSourceImg = null;
            if (task.ChangesSourceImage)
            {
                modifiedSourceImg = Clone("cloned"); 
            }

            Bitmap source = task.ChangesSourceImage ? modifiedSourceImg.Bitmap : Bitmap;
            Bitmap target = ignoreTarget ? null : targetImage.Bitmap; 
            BitmapData bitmapDataSrc = source.LockBits(domain,
                                                       ImageLockMode.ReadOnly,
                                                       source.PixelFormat);
            BitmapData bitmapDataDst = ignoreTarget ? null : 
                                           target.LockBits(new Rectangle(0, 0, targetWidth, targetHeight), 
                                                               ImageLockMode.ReadWrite,
                                                               target.PixelFormat);

            var ptrDstImg = ignoreTarget ? System.IntPtr.Zero : bitmapDataDst.Scan0; 
            ret.ProcessingResult = task.Run(bitmapDataSrc.Scan0, ptrDstImg,
                                           bitmapDataSrc.Stride,   
                                           bitmapDataSrc.Width, 
                                           bitmapDataSrc.Height);
            source.UnlockBits(bitmapDataSrc);
          
            if (bitmapDataDst != null)
            {
                target.UnlockBits(bitmapDataDst);
            }
            if (task.ChangesSourceImage)
            {
                modifiedSourceImg.Dispose(); 
            }

            if (!ret.ProcessingResult.Succeeded)
            {
                return ret;
            }
            ret.ResultImage = targetImage; 
            return ret;
        }

        /// <summary>
        /// Traces outlines of 0-valued shapes in an 8bpp image into a new gray image that is 255
        /// everywhere except boundary pixels, which are set to 0. Each row is scanned left to
        /// right. The first source pixel that is 0 and not yet marked in the destination starts
        /// TraceBoundary, and break then moves on to the next row, so at most one trace starts per
        /// row. Pixels already marked 0 in the destination do not start a trace.
        /// </summary>
        public unsafe Image BoundaryTracing(NeighborhoodRelation connectivity)
        {
            Bitmap src = Bitmap;
            if (src.PixelFormat != PixelFormat.Format8bppIndexed) 
            {
                throw new NotSupportedException("Bitmap pixel format must be 8bpp!");
            }
            Bitmap dst = new Bitmap(src.Width, src.Height, PixelFormat.Format8bppIndexed);
            CreatePalette(dst);
            Rectangle domain = Domain;
            BitmapData bitmapDataSrc = src.LockBits(domain, ImageLockMode.ReadOnly, src.PixelFormat);
            BitmapData bitmapDataDst = dst.LockBits(domain, ImageLockMode.ReadWrite, dst.PixelFormat);

            // set to background color 
            ImageTask.FillImageData(bitmapDataDst.Scan0, 255, bitmapDataDst.Stride * bitmapDataDst.Height); 

            byte* ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
            byte* ptrDstImg = (byte*)bitmapDataDst.Scan0;
            byte* srcPtr = ptrSrcImg;
            byte* dstPtr = ptrDstImg;
            byte* pixelBoundary = null; 
            for (int y = 0; y < domain.Height; y++)
            {
                for (int x = 0; x < domain.Width; x++)
                {
                    pixelBoundary = srcPtr + x;
                    byte* pixelPtrDst = dstPtr + x;
                    if (*pixelBoundary == 0 && *pixelPtrDst != 0)
                    {
                        TraceBoundary(ptrSrcImg, ptrDstImg, x, y, bitmapDataSrc.Width, bitmapDataSrc.Height,
                                      bitmapDataSrc.Stride, connectivity); 
                        break; 
                    }
                }
                srcPtr += bitmapDataSrc.Stride;
                dstPtr += bitmapDataDst.Stride;
            }
            src.UnlockBits(bitmapDataSrc);
            dst.UnlockBits(bitmapDataDst);
            return new Image(dst, "boundary");

        }

        /// <summary>
        /// Follows a boundary from (startX, startY), marking each boundary pixel it moves to with 0
        /// in the destination. At each step it checks the neighbour in direction dir. On a 0 source
        /// pixel not yet marked, it moves there and restarts the search just behind the direction
        /// it came from; otherwise it turns to the next direction. It returns true on reaching the
        /// first marked pixel again or the image's first byte, and false when a full round of
        /// neighbours yields no move.
        /// </summary>
        private static unsafe bool TraceBoundary(byte* ptrSrcImage, byte* ptrDstImage,
                                                 int startX, int startY,
                                                 int width,  int height,
                                                 int stride, NeighborhoodRelation connectivity)
        {
            // The search starts at direction 0 (right) for 4-connectivity and at 7 (down-right)
            // for 8-connectivity.
            int dir = connectivity == NeighborhoodRelation.Connectivity_4 ? 0 : 7;
            int checkedNeighbors = 0; 
            int postionInImg = startY * stride + startX;
            int currentX = startX;
            int currentY = startY; 
            byte* currentPtrSrc = ptrSrcImage + postionInImg;
            byte* currentPtrDst = ptrDstImage + postionInImg;
            byte* ptrFirstBoundaryPixel = null; 
            while (true)
            {
                checkedNeighbors++; 
                NeighborOffsetFromDir(dir, connectivity, out int xc, out int yc);
                int x = currentX + xc;
                int y = currentY + yc;
                // Out-of-range neighbours are skipped by turning to the next direction. They add
                // to checkedNeighbors, but the give-up tests run only in the in-range branch.
                if (!ValidateByteOffset(x, y, width, height))
                {
                    dir++;
                    dir = connectivity == NeighborhoodRelation.Connectivity_4 ? dir % 4 : dir % 8;
                }
                else
                {
                    postionInImg = y * stride + x;
                    currentPtrSrc = ptrSrcImage + postionInImg;
                    currentPtrDst = ptrDstImage + postionInImg; 
                    if (*currentPtrSrc == 0 && *currentPtrDst != 0)
                    {
                        checkedNeighbors = 0;
                        currentX = x;
                        currentY = y; 
                        // avoid multiple border handling when first border pixel is reached again
                        if (ptrFirstBoundaryPixel == null)
                        {
                            ptrFirstBoundaryPixel = currentPtrSrc;
                        }
                        else if (currentPtrSrc == ptrSrcImage || currentPtrSrc == ptrFirstBoundaryPixel)
                        {
                            return true; 
                        }
                        *currentPtrDst = 0;
                        // Backs the search up behind the direction just taken, so the outline is
                        // followed along its edge. 4-connectivity turns back by one: (dir + 3) %
                        // 4. 8-connectivity goes back two from an odd (diagonal) direction and one
                        // from an even direction: arriving via 1 restarts at 7, and arriving via 2
                        // restarts at 1.
                        dir = connectivity == NeighborhoodRelation.Connectivity_4 ? 
                                    (dir + 3) % 4 : (dir & 1) == 1 ? (dir + 6) % 8 : (dir + 7) % 8;
                    }
                    else
                    {
                        dir++;
                        dir = connectivity == NeighborhoodRelation.Connectivity_4 ? dir % 4 : dir % 8; 
                        // checkedNeighbors resets on every move. 4-connectivity gives up on the
                        // fourth check in a row without a move; 8-connectivity breaks out on the
                        // eighth and returns false below.
                        if (connectivity == NeighborhoodRelation.Connectivity_4 && checkedNeighbors > 3)
                        {
                            return false; 
                        }
                        else if (checkedNeighbors > 7)
                        {
                            break;
                        }
                    }
                }
            }
            return false; 
        }

        /// <summary>
        /// Rejects negative coordinates and also the last column and last row: with width 10, x = 9
        /// counts as outside. Tracing therefore never moves onto the right or bottom edge.
        /// </summary>
        private static bool ValidateByteOffset(int x, int y, int imageWidth, int imageHeight)
        {
            if (x < 0 || x >= imageWidth - 1 || y < 0 || y >= imageHeight - 1)
            {
                return false; 
            }
            return true; 
        }   

        /// <summary>
        /// Turns a direction index into a unit step, with y growing downward. For 8-connectivity, 0
        /// to 7 run counter-clockwise on screen: right, up-right, up, up-left, left, down-left,
        /// down, down-right. For 4-connectivity, 0 to 3 are right, up, left, down. Dir 0 keeps the
        /// default step to the right, and dir 7 keeps xc = 1 and changes only yc.
        /// </summary>
        private static void NeighborOffsetFromDir(int dir, NeighborhoodRelation connectivity, out int xc, out int yc)
        {
            // start in right direction
            xc = 1;
            yc = 0; 
            if (dir == 1)
            {
                xc = connectivity == NeighborhoodRelation.Connectivity_8 ? 1 : 0;
                yc = -1;
            }
            else if (dir == 2)
            {
                xc = connectivity == NeighborhoodRelation.Connectivity_8 ? 0 : -1;
                yc = connectivity == NeighborhoodRelation.Connectivity_8 ? -1 : 0;
            }
            else if (dir == 3)
            {
                xc = connectivity == NeighborhoodRelation.Connectivity_8 ? -1 : 0;
                yc = connectivity == NeighborhoodRelation.Connectivity_8 ? -1 : 1;
            }
            else if (dir == 4)
            {
                xc = -1; 
            }
            else if (dir == 5)
            {
                xc = -1;
                yc = 1; 
            }
            else if (dir == 6)
            {
                xc = 0;
                yc = 1; 
            }
            else if (dir == 7)
            {
                yc = 1; 
            }
        }

        /// <summary>
        /// Exposes the locked buffer through the interface. The BitmapData travels in LockObject so
        /// that UnLock can hand it back to UnlockBits.
        /// </summary>
        TubeContracts.Imaging.IImagePointerData TubeContracts.Imaging.IImage.Lock()
        {
            var imgData = Lock();
            return new ImagePointerData()
            {
                LockObject = imgData,
                Width = imgData.Width,
                Height = imgData.Height,
                ImageStride = imgData.Stride,
                Pointer = imgData.Scan0, 
                BytesPerPixel = IsGray ? 1 : 4
            }; 
        }

        /// <summary>
        /// Expects the object returned by the interface Lock of this same image.
        /// </summary>
        void TubeContracts.Imaging.IImage.UnLock(TubeContracts.Imaging.IImagePointerData ip)
        {
            Unlock(ip.LockObject as BitmapData);
        }

        /// <summary>
        /// Locks the full image read-write in its own pixel format. Every caller has to pass the
        /// result to Unlock before the bitmap is locked again, since GDI+ rejects a second lock.
        /// </summary>
        public BitmapData Lock()
        {
            return Bitmap.LockBits(Domain, ImageLockMode.ReadWrite, Bitmap.PixelFormat); 
        }

        /// <summary>
        /// Releases a lock taken by Lock; changes made through the pointer stay in the bitmap.
        /// </summary>
        public void Unlock(BitmapData bd)
        {
            Bitmap.UnlockBits(bd);
        }

        /// <summary>
        /// Configures a ColorToGrayConversion from mode and the target flag, then runs it through
        /// the other overload.
        /// </summary>
        public Image ToGray(ImageTask.ColorToGrayConversionMode mode, bool targetIscolored = false)
        {
            ColorToGrayConversion task = new ColorToGrayConversion();
            task.Mode = mode; 
            task.TargetIsColorImage = targetIscolored;
            return ToGray(task); 
        }
        
        /// <summary>
        /// Converts a 32bpp image with task into a new image named gray. The result is 8bpp with
        /// the gray palette, or 32bpp ARGB when task.TargetIsColorImage is set. Any other source
        /// format, 8bpp gray included, returns null instead of throwing.
        /// </summary>
        public Image ToGray(ColorToGrayConversion task)
        {
            if (task == null)
            {
                throw new System.ArgumentNullException("task");
            }
            Bitmap src = Bitmap; 
            if (src.PixelFormat != PixelFormat.Format32bppArgb && 
                src.PixelFormat != PixelFormat.Format32bppRgb)
            {
                return null;
            }
            Bitmap dst = new Bitmap(src.Width, src.Height, task.TargetIsColorImage ? PixelFormat.Format32bppArgb : PixelFormat.Format8bppIndexed);
            if (!task.TargetIsColorImage)
            {
                CreatePalette(dst); 
            }
            Rectangle domain = Domain;
            BitmapData bitmapDataSrc = src.LockBits(domain, ImageLockMode.ReadOnly, src.PixelFormat);
            BitmapData bitmapDataDst = dst.LockBits(domain, ImageLockMode.WriteOnly, dst.PixelFormat);
            task.Execute(bitmapDataSrc.Scan0, bitmapDataDst.Scan0, bitmapDataDst.Stride,
                         bitmapDataSrc.Width, bitmapDataSrc.Height); 
            src.UnlockBits(bitmapDataSrc);
            dst.UnlockBits(bitmapDataDst);
            return new Image(dst, "gray");
        }

        /// <summary>
        /// Makes every pixel of a 32bpp ARGB image opaque. Other formats, and a missing bitmap, are
        /// left alone.
        /// </summary>
        public void SetAlpha()
        {
            if (Bitmap == null || Bitmap.PixelFormat != PixelFormat.Format32bppArgb)
            {
                return; 
            }
            BitmapData bitmapData = Bitmap.LockBits(Domain, ImageLockMode.ReadWrite, Bitmap.PixelFormat);
            try
            {
                SetAlpha(bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, 255); 
            }
            finally
            {
                Bitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Returns one mean for gray images and three (red, green and blue, in that order) for
        /// colour images; the list is empty when there is no bitmap. Each row's mean is taken first
        /// and the row means are then averaged, which equals the overall mean because every row has
        /// the same width. Example: a 2 x 2 gray image with rows 0, 100 and 50, 50 gives row means
        /// 50 and 50, so 50.
        /// </summary>
        public unsafe List<double> CalculateAverageGrayValue()
        {
            List<double> ret = new List<double>();
            if (Bitmap == null)
            {
                return ret; 
            }
            BitmapData bitmapData = Bitmap.LockBits(Domain, ImageLockMode.ReadOnly, Bitmap.PixelFormat);
            try
            {
                if (IsGray)
                {
                    byte* currentPtr = (byte*)bitmapData.Scan0;
                    double val = 0;
                    for (int row = 0; row < Height; row++)
                    {
                        int sum = 0;
                        for (int column = 0; column < Width; column++)
                        {
                            sum += *currentPtr;
                            currentPtr++;
                        }
                        // Skips the row padding of the 8bpp buffer. The colour loop needs no such
                        // step because 32bpp rows are packed.
                        currentPtr += bitmapData.Stride - Width;
                        val += (((double)sum) / Width);
                    }
                    val = val / Height;
                    ret.Add(val);
                }
                else
                {
                    int* currentPtr = (int*)bitmapData.Scan0;
                    double red = 0, green = 0, blue = 0;
                    for (int row = 0; row < Height; row++)
                    {
                        int rs = 0, gs = 0, bs = 0;
                        for (int column = 0; column < Width; column++)
                        {
                            // A 32bpp ARGB pixel read as an int holds alpha in the top byte, then
                            // red, green and blue, so shifts of 16, 8 and 0 pick out the channels.
                            int val = *currentPtr;
                            byte c = (byte)(val >> 16);
                            rs += c;
                            c = (byte)(val >> 8);
                            gs += c;
                            c = (byte)(val);
                            bs += c;
                            currentPtr++;
                        }
                        red += (((double)rs) / Width);
                        green += (((double)gs) / Width);
                        blue += (((double)bs) / Width);
                    }
                    red = red / Height;
                    ret.Add(red);
                    green = green / Height;
                    ret.Add(green);
                    blue = blue / Height;
                    ret.Add(blue);
                }
            }
            finally
            {
                Bitmap.UnlockBits(bitmapData);
            }
            return ret; 
        }

        /// <summary>
        /// Writes alpha into byte 3 of every 4-byte group, which is the alpha byte of a
        /// little-endian 32bpp ARGB pixel. Example: 8 bytes touch bytes 3 and 7. numberOfBytes
        /// should cover the buffer's stride times height.
        /// </summary>
        public static unsafe void SetAlpha(nint imagePointer, int numberOfBytes, byte alpha)
        {
            byte* ptr = (byte*)imagePointer;
            for (int i = 3; i < numberOfBytes; i +=BytesPerPixel32bpp)
            {
                ptr[i] = alpha; 
            }
        }

        /// <summary>
        /// Reads only the first pixel's alpha and reports whether it is 255; the rest of the image
        /// is not examined.
        /// </summary>
        public static unsafe bool CheckAlpha(nint imagePointer)
        {
            byte* ptr = (byte*)imagePointer;
            return ptr[3] == 255; 
        }

        /// <summary>
        /// Locks the bitmap just long enough to read that first pixel.
        /// </summary>
        public bool CheckAlpha()
        {
            var bitmapData = Lock();
            var result = CheckAlpha(bitmapData.Scan0);
            Unlock(bitmapData);
            return result; 
        }
        
        /// <summary>
        /// Runs the Sobel kernel processor with a 3 x 3 kernel over 4 x 4 tiles in parallel and
        /// traces the elapsed milliseconds.
        /// </summary>
        public Image CreateEdgeImage()
        {
            Image edgeImage = ProcessKernelParallel(new SobelProcessor(), 
                                                    3,
                                                    "sobel", 
                                                    4, 
                                                    4,
                                                    out int processingMilliseconds);
            AuxiliaryFunctions.InternalTrace.WriteLine("sobel parallel required {0} ms", processingMilliseconds); 
            return edgeImage;
        }

        /// <summary>
        /// Splits the image into NumberOfXPartitions x NumberOfYPartitions tiles, handled by
        /// ParallelTaskManager. Every task gets the same processor instance, kernel size and gray
        /// flag. The destination has the source's size and format, plus the gray palette for 8bpp.
        /// The reported time covers only the Process call, not the setup or the unlocking.
        /// </summary>
        private Image ProcessKernelParallel(IKernelProcessor processor,
                                            int kernelSize,
                                            string operationName,
                                            int NumberOfXPartitions,
                                            int NumberOfYPartitions,
                                            out int processingMilliseconds)
        {
            bool isGray = IsGray;
            System.Drawing.Rectangle domain = Domain;
            System.Drawing.Bitmap bitmap = Bitmap;
            System.Drawing.Bitmap bitmapDestination = new System.Drawing.Bitmap(
                                                      bitmap.Width,
                                                      bitmap.Height,
                                                      bitmap.PixelFormat);
            if (isGray)
            {
                CreatePalette(bitmapDestination);
            }
            BitmapData bitmapDataSrc = Bitmap.LockBits(domain, ImageLockMode.ReadWrite, bitmap.PixelFormat);
            BitmapData bitmapDataDestination = bitmapDestination.LockBits(domain, 
                                                                         ImageLockMode.ReadWrite, 
                                                                         bitmapDestination.PixelFormat);
            int height = bitmapDataSrc.Height;
            int width = bitmapDataSrc.Width;
            ParallelTaskManager<KernelProcessing> parallelProcessing =
              new ParallelTaskManager<KernelProcessing>(NumberOfXPartitions, NumberOfYPartitions,
                                                        width,height);
            parallelProcessing.Tasks.ForEach(x =>
            {
                x.IsGray = isGray;
                x.KernelProcessor = processor;
                x.KernelSize = kernelSize;
            });
            // Colour destinations are pre-filled with 0xFF over width x height x 4 bytes, the full
            // buffer since 32bpp rows are packed. Every byte the tasks leave alone, alpha
            // included, then reads 255.
            if (!isGray)
            {
                ImageTask.FillImageData(bitmapDataDestination.Scan0, 0xFF, bitmapDataDestination.Width * bitmapDataDestination.Height * 4); 
            }
            Stopwatch sw = new Stopwatch();
            sw.Start();
            parallelProcessing.Process(bitmapDataSrc.Scan0,
                                       bitmapDataDestination.Scan0,
                                       bitmapDataSrc.Stride,
                                       bitmapDataSrc.Width,
                                       bitmapDataSrc.Height);
            sw.Stop();
            processingMilliseconds = (int)sw.ElapsedMilliseconds; 
            Bitmap.UnlockBits(bitmapDataSrc);
            bitmapDestination.UnlockBits(bitmapDataDestination);
            return new Image(bitmapDestination, $"{Name}_{operationName}");
        }

        /// <summary>
        /// Single-threaded counterpart of ProcessKernelParallel: one KernelProcessing task runs
        /// over the whole image, and the result is named the same way.
        /// </summary>
        private Image ProcessKernel(IKernelProcessor processor,
                                    int kernelSize,
                                    string operationName,
                                    out int processingMilliseconds)
        {
            bool isGray = IsGray;
            System.Drawing.Rectangle domain = Domain;
            System.Drawing.Bitmap bitmap = Bitmap;
            System.Drawing.Bitmap bitmapDestination = new System.Drawing.Bitmap(
                                                      bitmap.Width,
                                                      bitmap.Height,
                                                      bitmap.PixelFormat);
            if (isGray)
            {
                CreatePalette(bitmapDestination);
            }
            BitmapData bitmapDataSrc = Bitmap.LockBits(domain, ImageLockMode.ReadOnly, bitmap.PixelFormat);
            BitmapData bitmapDataDestination = bitmapDestination.LockBits(domain,
                                                                          ImageLockMode.WriteOnly,
                                                                          bitmapDestination.PixelFormat);
            KernelProcessing task = new KernelProcessing();
            task.IsGray = isGray;
            task.KernelProcessor = processor;
            task.KernelSize = kernelSize;
            if (!isGray)
            {
                // KernelProcessing writes only the colour bytes, so the alpha is set to 255 here.
                SetAlpha(bitmapDataDestination.Scan0, bitmapDataDestination.Stride * bitmapDataDestination.Height, 255);
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            task.Run(bitmapDataSrc.Scan0, bitmapDataDestination.Scan0, 
                     bitmapDataSrc.Stride, bitmapDataSrc.Width, bitmapDataSrc.Height);
            sw.Stop();
            processingMilliseconds = (int)sw.ElapsedMilliseconds;
            Bitmap.UnlockBits(bitmapDataSrc);
            bitmapDestination.UnlockBits(bitmapDataDestination);
            return new Image(bitmapDestination, $"{Name}_{operationName}");
        }

        /// <summary>
        /// Mean filter with a kernelSize x kernelSize window, run over 4 x 4 tiles in parallel.
        /// </summary>
        public Image CreateSmoothImage(int kernelSize)
        {
            Image smoothed = ProcessKernelParallel(new MeanProcessor(), 
                                                   kernelSize, 
                                                  "mean",
                                                   4,
                                                   4,
                                                   out int processingMilliseconds);
            AuxiliaryFunctions.InternalTrace.WriteLine("mean parallel required {0} ms", processingMilliseconds); 
            return smoothed; 
        }

        /// <summary>
        /// The cases differ only in the processor, the name suffix and the trace text. All run
        /// ProcessKernelParallel over 4 x 4 tiles with the given kernel size.
        /// </summary>
        public Image CreateRankImage(RankOrderProcessingType type, int kernelSize)
        {
            Image rankOrderplogImage = null;
            switch (type)
            {
                case RankOrderProcessingType.AdaptiveLog:
                    rankOrderplogImage = ProcessKernelParallel(new AdaptiveRankOrderLogProcessor(), 
                                                               kernelSize, 
                                                               "aroLog",
                                                                4,
                                                                4,
                                                                out int processingMilliseconds);
                    AuxiliaryFunctions.InternalTrace.WriteLine("aroLog parallel required {0} ms", processingMilliseconds);
                    return rankOrderplogImage; 
                case RankOrderProcessingType.AdaptiveComplex:
                    rankOrderplogImage = ProcessKernelParallel(new AdaptiveRankOrderComplexProcessor(), 
                                                               kernelSize, 
                                                               "aroComp",
                                                                4, 
                                                                4,
                                                                out  processingMilliseconds);
                    AuxiliaryFunctions.InternalTrace.WriteLine("aroComp parallel required {0} ms", processingMilliseconds);
                    return rankOrderplogImage; 
                case RankOrderProcessingType.Median:
                    rankOrderplogImage = ProcessKernelParallel(new MedianProcessor(), 
                                                               kernelSize, 
                                                               "median",
                                                                4, 
                                                                4,
                                                                out  processingMilliseconds);
                    AuxiliaryFunctions.InternalTrace.WriteLine("median parallel required {0} ms", processingMilliseconds);
                    return rankOrderplogImage; 
                case RankOrderProcessingType.Minimum:
                    rankOrderplogImage = ProcessKernelParallel(new MinimumProcessor(), 
                                                               kernelSize, 
                                                               "minimum",
                                                                4, 
                                                                4,
                                                                out processingMilliseconds);
                    AuxiliaryFunctions.InternalTrace.WriteLine("minimum parallel required {0} ms", processingMilliseconds);
                    return rankOrderplogImage;
                default: 
                    // maximum:
                    rankOrderplogImage = ProcessKernelParallel(new MaximumProcessor(), 
                                                               kernelSize, 
                                                               "maximum",
                                                                4, 
                                                                4,
                                                                out processingMilliseconds);
                    AuxiliaryFunctions.InternalTrace.WriteLine("maximum parallel required {0} ms", processingMilliseconds);
                    return rankOrderplogImage;
            }
         
        }

        /// <summary>
        /// Applies pixelProcessing to each kernelSize x kernelSize neighbourhood and writes the
        /// result, cast to byte, into a new image of the same format, so the function should return
        /// values from 0 to 255. The interior, where the full window fits, is read with GetKernel
        /// without bounds checks. The borders follow in four strips read with
        /// GetKernelMirrorOnBoundary. Example: kernel 5 on a 10 x 8 image gives borderSize 2,
        /// interior x 2 to 7 and y 2 to 5, top and bottom strips of two rows over x 2 to 7, and
        /// left and right strips of two columns over all rows, corners included.
        /// </summary>
        public unsafe Image ProcessImageKernel(System.Func<byte[], double> pixelProcessing, 
                                               int kernelSize,
                                               string operationName)
        {
            if (pixelProcessing == null)
            {
                throw new ArgumentNullException("pixelProcessing");
            }
            bool isGray = IsGray;
            Rectangle domain = Domain;
            int borderSize = kernelSize / 2;
            Bitmap src = Bitmap;
            System.Drawing.Bitmap dst = new System.Drawing.Bitmap(src.Width, src.Height, src.PixelFormat);
            if (isGray)
            {
                CreatePalette(dst); 
            }
            BitmapData bitmapDataSrc = Bitmap.LockBits(domain, ImageLockMode.ReadOnly, src.PixelFormat);            
            BitmapData bitmapDataDst = dst.LockBits(domain, ImageLockMode.WriteOnly, dst.PixelFormat);

            int sourceStride = bitmapDataSrc.Stride;
            // Both pointers start borderSize rows down. The destination reuses the source stride
            // because both bitmaps share size and format.
            int offset = sourceStride * borderSize;
            byte* ptrSrcImg = (byte*)bitmapDataSrc.Scan0 + offset;
            byte* ptrDstImg = (byte*)bitmapDataDst.Scan0 + offset; 

            if (isGray)
            { 
                for (int y = borderSize; y < src.Height - borderSize; y++)
                {
                    for (int x = borderSize; x < src.Width - borderSize; x++)
                    {
                        // &ptrSrcImg[x] is the centre byte, and 1 is the byte step between
                        // neighbouring gray pixels.
                        byte[] kernel = GetKernel(&ptrSrcImg[x], kernelSize, bitmapDataSrc.Stride, 1);
                        ptrDstImg[x] = (byte)pixelProcessing(kernel);                        
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }

                // The pointers go back to row 0 for each border strip; each strip sets its own row
                // range.
                ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
                ptrDstImg = (byte*)bitmapDataDst.Scan0; 

                //upper part
                for (int y = 0; y < borderSize; y++)
                {
                    for (int x = borderSize; x < bitmapDataSrc.Width - borderSize; x++)
                    {
                        byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[x], kernelSize, 
                                                                  bitmapDataSrc.Stride, 1, 
                                                                  x, y, 
                                                                  bitmapDataSrc.Width, bitmapDataSrc.Height);
                        ptrDstImg[x] = (byte)pixelProcessing(kernel);
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }
                // Starts the bottom strip at row Height - borderSize.
                offset = sourceStride * (bitmapDataSrc.Height - borderSize);
                ptrSrcImg = (byte*)bitmapDataSrc.Scan0 + offset;
                ptrDstImg = (byte*)bitmapDataDst.Scan0 + offset; 

                //lower part
                for (int y = bitmapDataSrc.Height - borderSize; y < bitmapDataSrc.Height; y++)
                {
                    for (int x = borderSize; x < bitmapDataSrc.Width - borderSize; x++)
                    {
                        byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[x], kernelSize,
                                                                  bitmapDataSrc.Stride, 1, 
                                                                  x, y, 
                                                                  bitmapDataSrc.Width, bitmapDataSrc.Height);
                        ptrDstImg[x] = (byte)pixelProcessing(kernel);
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }

                ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
                ptrDstImg = (byte*)bitmapDataDst.Scan0;

                //left part 
                for (int y = 0; y < bitmapDataSrc.Height; y++)
                {
                    for (int x = 0; x < borderSize; x++)
                    {
                        byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[x], kernelSize, 
                                                                  bitmapDataSrc.Stride, 1, 
                                                                  x, y, 
                                                                  bitmapDataSrc.Width, bitmapDataSrc.Height);
                        ptrDstImg[x] = (byte)pixelProcessing(kernel);
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }

                ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
                ptrDstImg = (byte*)bitmapDataDst.Scan0;

                // right part
                for (int y = 0; y < bitmapDataSrc.Height; y++)
                {
                    for (int x = bitmapDataSrc.Width - borderSize; x < bitmapDataSrc.Width; x++)
                    {
                        byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[x], kernelSize, 
                                                                  bitmapDataSrc.Stride, 1, 
                                                                  x, y, 
                                                                  bitmapDataSrc.Width, bitmapDataSrc.Height);
                        ptrDstImg[x] = (byte)pixelProcessing(kernel);
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }
            }
            else
            {
                // For 32bpp, x walks bytes in steps of BytesPerPixel32bpp. Only the first three bytes of each
                // pixel (the colour channels) are filtered. The alpha byte is set to 255 at the end.
                int offsetX = borderSize * BytesPerPixel32bpp;
                // Width of the pixel data in bytes; x stays a byte offset throughout this branch.
                int bitmapWidth = bitmapDataSrc.Width * BytesPerPixel32bpp; 
                for (int y = borderSize; y < src.Height - borderSize; y++)
                {
                    for (int x = offsetX; x < bitmapWidth - offsetX; x+= BytesPerPixel32bpp)
                    {
                        // The three colour channels of a pixel are filtered independently.
                        // Stepping by BytesPerPixel32bpp inside the kernel keeps each window on a
                        // single channel.
                        for (int offs = 0; offs < 3; offs++)
                        {
                            int pox = x + offs; 
                            byte[] kernel = GetKernel(&ptrSrcImg[pox], kernelSize, bitmapDataSrc.Stride, BytesPerPixel32bpp);
                            ptrDstImg[pox] = (byte)pixelProcessing(kernel);
                        }
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }
                
                ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
                ptrDstImg = (byte*)bitmapDataDst.Scan0; 

                //upper part
                for (int y = 0; y < borderSize; y++)
                {
                    int x = offsetX;
                    // scol is the pixel column of x, passed as centerX so the helper can tell
                    // which neighbours lie outside the image.
                    int scol = borderSize;
                    while (x < bitmapWidth - offsetX)
                    {
                        for (int offs = 0; offs < 3; offs++)
                        {
                            int pox = x + offs; 
                            byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[pox], kernelSize,
                                                                      bitmapDataSrc.Stride, BytesPerPixel32bpp,
                                                                      scol, y, 
                                                                      bitmapDataSrc.Width, bitmapDataSrc.Height);
                            ptrDstImg[pox] = (byte)pixelProcessing(kernel);
                        }
                        x += BytesPerPixel32bpp; 
                        scol++; 
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }
                offset = sourceStride * (bitmapDataSrc.Height - borderSize);
                ptrSrcImg = (byte*)bitmapDataSrc.Scan0 + offset;
                ptrDstImg = (byte*)bitmapDataDst.Scan0 + offset;

                //lower part
                for (int y = bitmapDataSrc.Height - borderSize; y < bitmapDataSrc.Height; y++)
                {
                    int x = offsetX;
                    // srow counts pixel columns, like scol above, and is passed as centerX.
                    int srow = borderSize; 
                    while (x < bitmapWidth - offsetX)
                    {
                        for (int offs = 0; offs < 3; offs++)
                        {
                            int pox = x + offs;
                            byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[pox], kernelSize, 
                                                                      bitmapDataSrc.Stride, BytesPerPixel32bpp,
                                                                      srow, y, 
                                                                      bitmapDataSrc.Width, bitmapDataSrc.Height);
                            ptrDstImg[pox] = (byte)pixelProcessing(kernel);
                        }
                        x += BytesPerPixel32bpp;
                        srow++; 
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }

                ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
                ptrDstImg = (byte*)bitmapDataDst.Scan0;

                //left part 
                for (int y = 0; y < bitmapDataSrc.Height; y++)
                {
                    int x = 0;
                    int col = 0; 
                    while (x < offsetX)
                    {
                        for (int offs = 0; offs < 3; offs++)
                        {
                            int pox = x + offs;
                            byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[pox], kernelSize,
                                                                      bitmapDataSrc.Stride, BytesPerPixel32bpp,
                                                                      col, y, 
                                                                      bitmapDataSrc.Width, bitmapDataSrc.Height);
                            ptrDstImg[pox] = (byte)pixelProcessing(kernel);
                        }
                        x += BytesPerPixel32bpp;
                        col++; 
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }

                ptrSrcImg = (byte*)bitmapDataSrc.Scan0;
                ptrDstImg = (byte*)bitmapDataDst.Scan0;

                // right part
                for (int y = 0; y < bitmapDataSrc.Height; y++)
                {
                    int x = bitmapWidth - offsetX; 
                    int col = bitmapDataSrc.Width - borderSize; 
                    while (x < bitmapWidth)
                    {
                        for (int offs = 0; offs < 3; offs++)
                        {
                            int pox = x + offs;
                            byte[] kernel = GetKernelMirrorOnBoundary(&ptrSrcImg[pox], kernelSize,
                                                                      bitmapDataSrc.Stride, BytesPerPixel32bpp,
                                                                      col, y, 
                                                                      bitmapDataSrc.Width, bitmapDataSrc.Height);
                            ptrDstImg[pox] = (byte)pixelProcessing(kernel);
                        }
                        x += BytesPerPixel32bpp;
                        col++; 
                    }
                    ptrSrcImg += sourceStride;
                    ptrDstImg += sourceStride;
                }
                SetAlpha(bitmapDataDst.Scan0, bitmapDataDst.Stride * bitmapDataDst.Height, 255);
            }
            Bitmap.UnlockBits(bitmapDataSrc);
            dst.UnlockBits(bitmapDataDst);
            return new Image(dst, $"{Name}_{operationName}");
        }

        /// <summary>
        /// Like GetKernelMirrorOnBoundary, but positions outside the image read as 255, the
        /// background value, instead of a mirrored pixel.
        /// </summary>
        private static unsafe byte[] GetKernelBackgroundOnBoundary(byte* center, int size, int stride, int byteOffset,
                                                    int centerX, int centerY, int imageWidth, int imageHeight)
        {
            byte[] arr = new byte[size * size];
            int d = size / 2;
            int row = 0;
            for (int r = -d; row < size; r++)
            { 
                int rowPosition = r; 
                bool outBorder = r + centerY < 0 || r + centerY >= imageHeight;
                int column = 0;
                for (int c = -d; column < size; c++)
                {
                    int columnPosition = c; 
                    if (outBorder ||
                        c + centerX < 0 ||
                        c + centerX >= imageWidth)
                    {
                        arr[row * size + column] = 255; 
                    }
                    else
                    {
                        arr[row * size + column] = center[stride * rowPosition + byteOffset * columnPosition];
                    }
                    column++; 
                }
                row++; 
            }
            return arr;
        }
       
        /// <summary>
        /// Gathers a size x size neighbourhood around center, in row order. byteOffset is the byte
        /// step between horizontally adjacent samples: 1 for 8bpp and BytesPerPixel32bpp for one channel of
        /// 32bpp. centerX and centerY are pixel coordinates, not byte offsets.
        /// </summary>
        private static unsafe byte[] GetKernelMirrorOnBoundary(byte* center, int size, int stride, int byteOffset,
                                                    int centerX, int centerY, int imageWidth, int imageHeight)
        {
            byte[] arr = new byte[size * size];
            int d = size / 2;
            int row = 0; 
            for (int r = -d; row < size; r++)
            {
                int rowPosition = r;
                // An offset that leaves the image is mirrored about the centre: at centerY 0, a
                // row offset of -2 reads row +2 instead. Columns are handled the same way below.
                if (r + centerY < 0 || r + centerY >= imageHeight)
                {
                    rowPosition = -rowPosition; 
                }
                int column = 0;
                for (int c = -d; column < size; c++)
                {
                    int columnPosition = c;
                    if (c + centerX < 0 || c + centerX >= imageWidth)
                    {
                        columnPosition = -columnPosition;
                    }
                    arr[row * size + column] = center[stride * rowPosition + byteOffset * columnPosition];
                    column++;
                }
                row++; 
            }
            return arr;

        }

        /// <summary>
        /// Reads the size x size window around center in row order without any bounds check, so
        /// center must be at least size/2 pixels away from every edge. byteOffset is the byte step
        /// between horizontally neighbouring samples.
        /// </summary>
        private static unsafe byte[] GetKernel(byte* center, int size, int stride, int byteOffset)
        {
            byte[] arr = new byte[size * size];
            int d = size / 2;
            int row = 0;
            for (int r = -d; row < size; r++) 
            {
                int column = 0;
                for (int c = -d; column < size; c++) 
                {
                    arr[row * size + column] = center[stride * r + byteOffset * c];
                    column++;
                }
                row++;
            }
            return arr;
        }

        /// <summary>
        /// Sets data to 255 (background) wherever intersectionData is 0; other entries keep their
        /// value. intersectionData must be at least as long as data.
        /// </summary>
        private static void Intersect(ref byte[] data, byte[] intersectionData)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (intersectionData[i] == 0)
                {
                    data[i] = 255; 
                }
            }
        }

        /// <summary>
        /// Bitwise AND of each entry with the structuring element. With 0 as foreground and 255 as
        /// background, a result is 0 whenever either input is 0.
        /// </summary>
        private static void Dilate(ref byte[] data, byte[] structuringElement)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] &= structuringElement[i]; 
            }
        }

        /// <summary>
        /// Bitwise OR of each entry with the structuring element. With 0 and 255 values, a result
        /// is 255 whenever either input is 255.
        /// </summary>
        private static void Erode(ref byte[] data, byte[] structuringElement)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] |= structuringElement[i]; 
            }
        }

        /// <summary>
        /// Arithmetic mean of the samples. An empty array gives NaN from 0 divided by 0.
        /// </summary>
        private static double Mean(byte[] data)
        {
            double mean = 0;
            foreach (byte d in data)
            {
                mean += d; 
            }
            return (mean / data.Length);
        }

        /// <summary>
        /// Sorts data in place and returns the element at index Length / 2 - 1. For a 3 x 3 window
        /// of 9 values that is index 3, the fourth smallest.
        /// </summary>
        private static double Median(byte[] data)
        {
            Array.Sort(data);
            return (double)data[data.Length / 2 - 1];
        }

        /// <summary>
        /// Sorts in place and returns the smallest value.
        /// </summary>
        private static double Minimum(byte[] data)
        {
            Array.Sort(data);
            return (double)data[0]; 
        }

        /// <summary>
        /// Sorts in place and returns the largest value.
        /// </summary>
        private static double Maximum(byte[] data)
        {
            Array.Sort(data);
            return (double)data[data.Length - 1]; 
        }

        /// <summary>
        /// Sorts the window and picks a rank from its spread. When all values are equal, it returns
        /// the middle one. Otherwise the sorted array is laid out as a d x d grid, d being the
        /// square root of the length. The standard deviations of the differences along rows and
        /// down columns are added and divided by the range (max minus min, held in iqr). The
        /// truncated quotient is the index of the returned value.
        /// </summary>
        private static double AdaptiveRankOrderComplex(byte[] data)
        {
            int numberOfElements = data.Length;
            Array.Sort(data); 
            byte firstValue = data[0]; 
            int iqr = data[data.Length - 1] - firstValue;
            if (iqr == 0)
            {
                return (data[numberOfElements / 2]);
            }
            int d = (int)Math.Sqrt(numberOfElements);
            int lengthDiffs = d * (d - 1);
            double[] diffs = new double[lengthDiffs]; 
            double sum = 0; 
            int index = 0; 
            for (int r = 0; r < d; r++)
            {
                for (int c = 0; c < d - 1; c++)
                {
                    int pos = r * d + c;
                    int diff = data[pos + 1] - data[pos];
                    sum += diff;
                    diffs[index++] = diff; 
                }
            }
            double sigma = sum / numberOfElements; 
            double temp = 0;
            for (int i = 0; i < lengthDiffs; i++)
            {
                temp += Math.Pow(diffs[i] - sigma, 2.0); 
            }
            temp = temp / (double)lengthDiffs;
            temp = Math.Sqrt(temp); 
            double sigmaRow = temp;
            sum = 0;
            index = 0;
            for (int c = 1; c < d; c++) 
            {
                for (int r = 0; r < d; r++)
                {
                    int pos = c * d + r; 
                    int diff = data[pos] - data[pos - d];
                    sum += diff;
                    diffs[index++] = diff; 
                }
            }
            sigma = sum / numberOfElements; 
            temp = 0;
            for (int i = 0; i < lengthDiffs; i++)
            {
                temp += Math.Pow(diffs[i] - sigma, 2.0); 
            }
            temp = temp / (double)lengthDiffs;
            temp = Math.Sqrt(temp); 
            double sigmaColumn = temp; 
            int index1 = (int)((sigmaRow + sigmaColumn) / iqr); 
            return (data[index1]); 
        }

        /// <summary>
        /// Sorts the window and measures how the range spreads over the gaps between neighbouring
        /// sorted values: each gap divided by the range gives r, and r log2 r is summed. Dividing
        /// by log2 of the gap count turns that into a value from -1 to 0, and 1 plus it scales the
        /// rank. Example: nine values 0, 10, ..., 80 give r = 0.125 for all eight gaps, a sum of
        /// -3, index 1 - 3/3 = 0, and so the smallest value. Eight zeros and an 80 give a sum of 0,
        /// index 1 and position 9 - 1 = 8, the largest.
        /// </summary>
        private static double AdaptiveRankOrderLog(byte[] data)
        {
            Array.Sort(data);
            byte firstValue = data[0];
            int iqr = data[data.Length - 1] - firstValue;
            double result = 0;
            double count = data.Length - 1;
            // A flat window has a zero range and would divide by zero, so it returns its only
            // value.
            if (iqr < 1)
            {
                return (data[0]); 
            }
            for (int i = 0; i < count; i++)
            {
                double r = (double)(data[i + 1] - data[i]) / (double)iqr;
                // Zero gaps contribute 0, the limit of r log r, instead of the NaN that 0 times
                // negative infinity would give.
                double logr = r == 0 ? 0 : Math.Log(r, 2);
                result += (r * logr); 
            }
            double index = 1 + result / Math.Log(count, 2);
            // Rounds index times the length to a 1-based position, converts it to 0-based and
            // keeps it at least 0.
            int res = Math.Max(0, (int)Math.Round(index * data.Length) - 1); 
            return (double)(data[res]); 
        }

        /// <summary>
        /// Applies the horizontal and vertical 3 x 3 Sobel masks to a 9-value window in row order,
        /// and returns the square root of 2.5 times the sum of their squares. Example: a window
        /// whose left column is 0 and right column 100 gives diffx 400, diffy 0 and sqrt(2.5 x
        /// 160000), about 632.5, so results can far exceed 255.
        /// </summary>
        private static double Sobel(byte[] data)
        {
            int[] gx = new int[] { -1, 0, 1, -2, 0, 2, -1, 0, 1 };
            int[] gy = new int[] { -1, -2, -1, 0, 0, 0, 1, 2, 1 };
            int i = 0;
            int diffx = 0;
            int diffy = 0;
            for (; i < 9; i++)
            {
                diffx += gx[i] * data[i];
                diffy += gy[i] * data[i];
            }
            return Math.Sqrt(diffx * diffx * 2.5 +
                             diffy * diffy * 2.5);
        }

        /// <summary>
        /// Shortcut that wraps min and max in ColorThresholds.
        /// </summary>
        public Image Threshold(byte min, byte max)
        {
            return Threshold(new ColorThresholds(min, max)); 
        }

        /// <summary>
        /// Runs Thresholding from this image into a new 8bpp image named with a _threshold suffix.
        /// No gray palette is set on the result here.
        /// </summary>
        public Image Threshold(ColorThresholds thresholds)
        {
            Bitmap src = Bitmap; 
            Bitmap dst = new Bitmap(src.Width, src.Height, PixelFormat.Format8bppIndexed);
            Rectangle domain = Domain;
            BitmapData bitmapDataSrc = src.LockBits(domain, ImageLockMode.ReadOnly, src.PixelFormat);
            BitmapData bitmapDataDst = dst.LockBits(domain, ImageLockMode.WriteOnly, dst.PixelFormat);  
            Thresholding threshold = new Thresholding(thresholds); 
            threshold.Execute(bitmapDataSrc.Scan0, bitmapDataDst.Scan0,
                           bitmapDataSrc.Stride, bitmapDataSrc.Width, bitmapDataSrc.Height);

            src.UnlockBits(bitmapDataSrc);
            dst.UnlockBits(bitmapDataDst); 
            return new Image(dst, $"{Name}_threshold"); 
        }

        /// <summary>
        /// Paints an overlay inside roi of a 32bpp ARGB bitmap: colorDst where the source pixel
        /// lies within thresholds, and 0 (transparent black) where it is out of limit. Gray sources
        /// are tested against the Red limits only; colour sources are tested on all three channels.
        /// Both bitmaps are locked on the same rectangle, so roi must lie inside both.
        /// </summary>
        public unsafe void ApplyThresholds(Bitmap bitmapDst, Rectangle roi, ColorThresholds thresholds, Color colorDst)
        {
            if (bitmapDst == null)
            {
                throw new ArgumentNullException("bitmapDst"); 
            }
            if (thresholds == null)
            {
                throw new ArgumentNullException("thresholds");
            }
            if (bitmapDst.PixelFormat != PixelFormat.Format32bppArgb)
            {
                throw new ArgumentException("'ApplyThresholds' expects 'Format32bppArgb' as pixel format for the overlay image."); 
            }
            bool isGray = IsGray; 
            Bitmap bitmapSource = Bitmap;
            BitmapData bitmapDataSource = bitmapSource.LockBits(roi, ImageLockMode.ReadOnly, bitmapSource.PixelFormat);
            BitmapData bitmapDataDestination = bitmapDst.LockBits(roi, ImageLockMode.WriteOnly, bitmapDst.PixelFormat);

            // The strides become pointer steps: bytes for the gray byte pointer, 32-bit pixels for
            // the uint pointers.
            int strideSrc = isGray ? bitmapDataSource.Stride : bitmapDataSource.Stride / BytesPerPixel32bpp;
            int strideDst = bitmapDataDestination.Stride / BytesPerPixel32bpp; 
            uint* ptrDst = (uint*)bitmapDataDestination.Scan0;

            if (IsGray)
            {
                byte* ptrSrc = (byte*)bitmapDataSource.Scan0;

                for (int row = 0; row < roi.Height; row++)
                {
                    for (int column = 0; column < roi.Width; column++)
                    {
                        // A byte widened to Int16 is never negative, so Math.Abs leaves the value
                        // as it is.
                        byte r = (byte)Math.Abs((Int16)ptrSrc[column]);
                        if (thresholds.Red.IsOutOfLimit(r))
                        {
                            ptrDst[column] = (uint)0;
                        }
                        else
                        {
                            ptrDst[column] = (uint)colorDst.ToArgb();
                        }
                    }
                    ptrSrc += strideSrc;
                    ptrDst += strideDst;
                }
            }
            else
            {
                uint* ptrSrc = (uint*)bitmapDataSource.Scan0;

                for (int row = 0; row < roi.Height; row++)
                {
                    for (int column = 0; column < roi.Width; column++)
                    {
                        // Unpacks red, green and blue from the packed ARGB value; alpha plays no
                        // part in the test.
                        byte r = (byte)(ptrSrc[column] >> 16);
                        byte g = (byte)(ptrSrc[column] >> 8);
                        byte b = (byte)(ptrSrc[column]);

                        if (thresholds.IsOutOfLimit(r, g, b))
                        {
                            ptrDst[column] = (uint)0;
                        }
                        else
                        {
                            ptrDst[column] = (uint)colorDst.ToArgb();
                        }
                    }
                    ptrSrc += strideSrc;
                    ptrDst += strideDst;
                }
            }
            bitmapSource.UnlockBits(bitmapDataSource);
            bitmapDst.UnlockBits(bitmapDataDestination);
        }

        #endregion
        #region graphics methods

        /// <summary>
        /// Outlines rectangle with pen through GDI+. Like the other drawing helpers below, it opens
        /// a Graphics on the bitmap, so the image has to be in a non-indexed format such as 32bpp
        /// ARGB.
        /// </summary>
        public void DrawRectangle(Pen pen, Rectangle rectangle)
        {
            using (Graphics gr = Graphics.FromImage(Bitmap))
            {
                gr.DrawRectangle(pen, rectangle); 
            }
        }

        /// <summary>
        /// Fills rectangle with brush.
        /// </summary>
        public void FillRectangle(Brush brush, Rectangle rectangle)
        {
            using (Graphics gr = Graphics.FromImage(Bitmap))
            {
                gr.FillRectangle(brush, rectangle);
            }
        }

        /// <summary>
        /// Outlines the ellipse inscribed in rectangle.
        /// </summary>
        public void DrawEllipse(Pen pen, Rectangle rectangle)
        {
            using (Graphics gr = Graphics.FromImage(Bitmap))
            {
                gr.DrawEllipse(pen, rectangle);
            }
        }

        /// <summary>
        /// Fills the ellipse inscribed in rectangle.
        /// </summary>
        public void FillEllipse(Brush brush, Rectangle rectangle)
        {
            using (Graphics gr = Graphics.FromImage(Bitmap))
            {
                gr.FillEllipse(brush, rectangle);
            }
        }

        /// <summary>
        /// Outlines the closed polygon through points; GDI+ joins the last point back to the first.
        /// </summary>
        public void DrawPolygon(Pen pen, Point[] points)
        {
            using (Graphics gr = Graphics.FromImage(Bitmap))
            {
                gr.DrawPolygon(pen, points);
            }
        }

        /// <summary>
        /// Fills the polygon through points with the GDI+ alternate fill mode.
        /// </summary>
        public void FillPolygon(Brush brush, Point[] points)
        {
            using (Graphics gr = Graphics.FromImage(Bitmap))
            {
                gr.FillPolygon(brush, points);
            }
        }

        #endregion 
        #region registration 

        /// <summary>
        /// Finds where the pattern in patternArea of this image sits in searchImage, using
        /// SumOfAbsoluteDifferencesAvx2. InitDownSampling prepares the pattern from this image's
        /// pixels. Process then scans searchImage with a rectangle of the pattern's size placed at
        /// patternImageOffset, within searchSize. The best offset and its quality come back in a
        /// MatchingResult. Both images must share the gray or colour format.
        /// </summary>
        public MatchingResult PatternMatchSAD(Image searchImage, Rectangle patternArea, 
                                              Size searchSize, Point patternImageOffset = new Point())
        {
            if (searchImage == null)
            {
                throw new ArgumentNullException("searchImage");
            }
            if (IsGray != searchImage.IsGray)
            {
                throw new ArgumentException("The pattern image needs to have the same image format as the search image!"); 
            }

            var patternImageData = this.Lock();
            var searchImageData = searchImage.Lock();

            Size searchImageSize = new Size(searchImage.Width, searchImage.Height); 
          

           using (SumOfAbsoluteDifferencesAvx2 regSad = new SumOfAbsoluteDifferencesAvx2())
            { 
            Point maxQualityPointSad = new Point(0, 0);

            Rectangle patternRectSad = new Rectangle(patternImageOffset.X, patternImageOffset.Y,
                patternArea.Width, patternArea.Height);
          
                bool easyclimbDown = false;
                regSad.InitDownSampling(patternImageData.Scan0,
                                        patternImageData.Stride,
                                        new Size(patternImageData.Width, patternImageData.Height),
                                        patternArea,
                                        searchSize,
                                        isGray: IsGray,
                                        easyClimbDown: easyclimbDown);
            
                regSad.Process(searchImageData.Scan0,
                                        searchImageData.Stride,
                                        new Size(searchImageData.Width, searchImageData.Height),
                                        patternRectSad,
                                        searchSize,
                                        0L, 0xFFFFFFFFL,
                                        isGray: IsGray,
                                        out maxQualityPointSad,
                                        out double maxQualitySad);


                // Both images are unlocked before the result is built; the using block then
                // disposes the matcher.
                this.Unlock(patternImageData);
                searchImage.Unlock(searchImageData);
                return new MatchingResult()
                {
                    OffsetX = maxQualityPointSad.X,
                    OffsetY = maxQualityPointSad.Y,
                    Quality = maxQualitySad
                }; 
            }
        }

        /// <summary>
        /// Builds an 8bpp difference image of this image minus liveImage shifted by offset. A value
        /// of 128 means equal, a higher value means this image is brighter, and results are clamped
        /// to 0..255. Only the overlapping area is written; the rest of the result stays as
        /// created. isGray selects byte or 32-bit reading and has to match both images' format.
        /// </summary>
        public unsafe Image RGBA_2_Gray8_Diff(Image liveImage, Point offset, bool isGray)
        {
            if (liveImage == null)
            {
                throw new ArgumentNullException("liveImage");
            }
            // A negative offset moves the overlap's start inside this image; a positive one is
            // taken up on the live side.
            int ox = offset.X >= 0 ? 0 : -offset.X;
            int oy = offset.Y >= 0 ? 0 : -offset.Y; 
            
            int width_ = 0;
            int height = 0;
            // Example for width, with this image and liveImage both 100 wide: offset.X = 10 gives
            // 90 columns from column 0, read from live columns 10 to 99. offset.X = -10 gives 90
            // columns starting at column 10, read from live columns 0 to 89.
            if (offset.X >= 0)
            {
                if (Width + offset.X > liveImage.Width)
                {
                    width_ = Width - (Width + offset.X - liveImage.Width);
                }
                else
                {
                    width_ = Width; 
                }
            }
            else 
            {
                width_ = Math.Min(Width + offset.X, liveImage.Width);
            }
            if (offset.Y >= 0)
            {
                if (Height + offset.Y > liveImage.Height)
                {
                    height = Height - (Height + offset.Y - liveImage.Height); 
                }
                else
                {
                    height = Height; 
                }
            }
            else
            {
                height = Math.Min(Height + offset.Y, liveImage.Height); 
            }
            Rectangle overlap = new Rectangle(ox, oy, width_, height); 
            Image diff = new Image(Width, Height, true, "Difference", false, false);
            var diffData = diff.Lock(); 
            var ownData = Lock();
            var liveImageData = liveImage.Lock();

            IntPtr ownDataPtr = ownData.Scan0;  
            IntPtr liveDataPtr = liveImageData.Scan0; 
            IntPtr diffDataPtr = diffData.Scan0;
            
            if (isGray)
            {            
                byte* ownPtr = (byte*)ownDataPtr + overlap.Top * ownData.Stride + overlap.Left;
                byte* livePtr = (byte*)liveDataPtr + (overlap.Top + offset.Y) * liveImageData.Stride
                                                 + (overlap.Left + offset.X);
                byte* diffPtr = (byte*)diffDataPtr + overlap.Top * diffData.Stride + overlap.Left;
                byte* ownRowPtr; 
                byte* liveRowPtr;
                byte* diffRowPtr; 
                for (int row = overlap.Top; row < overlap.Bottom; row++)
                {
                    ownRowPtr = ownPtr;
                    liveRowPtr = livePtr;
                    diffRowPtr = diffPtr; 
                    for (int col = overlap.Left; col < overlap.Right; col++)
                    {
                       // Example: own 200 and live 150 give 178. Own 0 and live 255 give -127,
                       // which is clamped to 0.
                       int val = (int)*ownRowPtr - (int)*liveRowPtr + 128; 
                       if (val > 255)
                        {
                            val = 255;
                        }
                        else if (val < 0)
                        {
                            val = 0;
                        }
                        *diffRowPtr = (byte)val;
                        ownRowPtr++;
                        liveRowPtr++;
                        diffRowPtr++;
                    }
                    ownPtr += ownData.Stride;
                    livePtr += liveImageData.Stride;
                    diffPtr += diffData.Stride;
                }
            }
            else
            {
                // Colour rows are addressed in pixels with Width as the pitch, which matches
                // because 32bpp rows are packed.
                uint* ownPtr = (uint*)((int*)ownDataPtr + (overlap.Top * ownData.Width + overlap.Left));
                uint* livePtr = (uint*)((int*)liveDataPtr + ((overlap.Top + offset.Y) * liveImageData.Width
                                                             + (overlap.Left + offset.X)));
                byte* diffPtr = (byte*)diffDataPtr + overlap.Top * diffData.Stride + overlap.Left;
                uint* ownRowPtr;
                uint* liveRowPtr; 
                byte* diffRowPtr;
                for (int row = overlap.Top; row < overlap.Bottom; row++)
                {
                    ownRowPtr = ownPtr;
                    liveRowPtr = livePtr;
                    diffRowPtr = diffPtr;
                    for (int col = overlap.Left; col < overlap.Right; col++)
                    {
                        int mask = 0xff;
                        int old = (int)(*ownRowPtr);
                        int l = (int)(*liveRowPtr);  
                        // Compares the summed red, green and blue of both pixels, divided by 3 and
                        // rounded by adding 0.5 before truncation. Example: own (30, 60, 90)
                        // against black gives 180 / 3 = 60, stored as 188 after the 128 offset.
                        int val = (int)((((old & mask) + ((old >> 8) & mask) + ((old >> 16) & mask))
                                       - ((l & mask) + ((l >> 8) & mask) + ((l >> 16) & mask))) / 3.0 + 0.5);
                        val = val + 128;
                        if (val > 255) 
                        { 
                            val = 255;
                        }
                        else if (val < 0)
                        {
                            val = 0;
                        } 
                        *diffRowPtr = (byte)val;
                        ownRowPtr++;
                        liveRowPtr++;
                        diffRowPtr++;
                    }
                    ownPtr += ownData.Width;
                    livePtr += liveImageData.Width;
                    diffPtr += diffData.Stride;
                }
            }
            Unlock(ownData); 
            liveImage.Unlock(liveImageData);
            diff.Unlock(diffData); 
            return diff; 
        }

        /// <summary>
        /// Creates a gray image of roi.Size times upsampleScale and lets ProcessUpsampling fill it
        /// from roi. Example: a 20 x 10 roi with scale 4 x 2 gives an 80 x 20 image.
        /// </summary>
        public Image Upsample(Rectangle roi, Size upsampleScale)
        {
            Image upSampled = CreateUpsampleImage(roi.Size, upsampleScale);  
            ProcessUpsampling(roi, upsampleScale, upSampled);
            return upSampled; 
        }

        /// <summary>
        /// fillWithBackground false with transparentBackground false makes Init run only its alpha
        /// pass, which skips 8bpp, so the pixels stay as GDI+ created them.
        /// </summary>
        public static Image CreateUpsampleImage(Size roiSize, Size upsampleScale)
        {
            int width = roiSize.Width * upsampleScale.Width;
            int height = roiSize.Height * upsampleScale.Height;
            return new Image(width, height, true, "upsampled", false, false);  
        }

        /// <summary>
        /// Copies rect from this image, through CopyImagePart, into a new image of the same gray or
        /// colour format that is pre-filled with 255. The task gets this image's stride and full
        /// size along with the Roi.
        /// </summary>
        public Image CopyFromRectangle(Rectangle rect)
        {
            CopyImagePart task = new CopyImagePart() { Roi = rect };
            Image croppedImage = new Image(rect.Width, rect.Height, IsGray,
                                           "fromRectangle", 
                                           fillWithBackground: true, 
                                           transparentBackground: true);
            var srcData = Lock();
            var targetData = croppedImage.Lock();
            task.Run(srcData.Scan0, targetData.Scan0, srcData.Stride, Width, Height);
            croppedImage.Unlock(targetData);
            Unlock(srcData); 
            return croppedImage; 
        }

        /// <summary>
        ///  expect that image is a buffer holding the last n lines of the cylinder 
        ///  image where last line is at height index 0 and 
        ///  first line is at height index  height - 1
        /// </summary>
        public unsafe void CopyLines(IntPtr target, int startLine, int lineCount, int targetStride)
        {
            var srcData = Lock();
            int srcLength = Height;
            byte* srcP = (byte*)srcData.Scan0 + startLine * srcData.Stride;
            byte* trgP = (byte*)target;
            // Copies lineCount rows, each of this image's stride, into target, starting at
            // startLine and wrapping to row 0 after the last row. Example: Height 100, startLine
            // 95 and lineCount 10 copy rows 95 to 99 and then 0 to 4. The wrap happens once, so
            // lineCount should not exceed Height, and targetStride must be at least the source
            // stride.
            for (int i = 0; i < lineCount; i++)
            {
                if (startLine + i == srcLength)
                {
                    srcP = (byte*)srcData.Scan0;
                }
                ImagingCore.Memory.memcpy(new IntPtr(trgP), new IntPtr(srcP), (ulong)srcData.Stride);
                srcP += srcData.Stride;
                trgP += targetStride;
            }
            Unlock(srcData);
        }

       /// <summary>
       /// Compares two images of equal size and format pixel by pixel. It returns false, with
       /// result null and zero differences, for a null image or any mismatch in width, height or
       /// gray format. Otherwise result is an 8bpp mask, 255 where pixels match and 0 where they
       /// differ, and numberOfDifferences counts the differing entries.
       /// </summary>
       public unsafe bool Compare(Image imageCompare, out int numberOfDifferences, out Image result)
        {
            numberOfDifferences = 0;
            result = null;
            if (imageCompare == null)
            {
                return false; 
            }

            if (Width != imageCompare.Width ||
                Height != imageCompare.Height || 
                IsGray != imageCompare.IsGray)
            {
                return false;
            }
            // With fillWithBackground and transparentBackground both true, every mask byte is 255
            // before the comparison starts.
            result = new Image(Width, Height, true, "imageCompare", true, true);
            var src1Data = Lock();
            var src2Data = imageCompare.Lock();
            var dstData = result.Lock(); 
            byte* maskPtr = (byte*)dstData.Scan0;
            if (IsGray)
            {
                byte* iPtr1 = (byte*)src1Data.Scan0;
                byte* iPtr2 = (byte*)src2Data.Scan0;
                for (int row = 0; row < Height; row++)
                {
                    // Gray images are compared over the full stride, padding bytes included. The
                    // mask has the same width and format, so its stride matches and maskPtr stays
                    // aligned.
                    for (int col = 0; col < src1Data.Stride; col++)
                    {
                        if (*iPtr1 != *iPtr2)
                        {
                            *maskPtr = 0;
                            numberOfDifferences++;
                        }
                        iPtr1++; iPtr2++; maskPtr++; 
                    }     
                }
            }
            else
            {
                int* iPtr1 = (int*)src1Data.Scan0;
                int* iPtr2 = (int*)src2Data.Scan0;
                byte* maskRow = maskPtr; 
                for (int row = 0; row < Height; row++)
                {
                    byte* mPtr = maskRow; 
                    for (int col = 0; col < src1Data.Width; col++)
                    {
                        // Whole 32-bit values are compared, so a difference in alpha alone counts.
                        if (*iPtr1 != *iPtr2)
                        {
                            *mPtr = 0;
                            numberOfDifferences++; 
                        }
                        iPtr1++; iPtr2++; mPtr++; 
                    }
                    maskRow += dstData.Stride;  
                }
            }
            Unlock(src1Data);
            imageCompare.Unlock(src2Data);
            result.Unlock(dstData); 
            return true; 
        }

        #endregion
        #region helper functions

        /// <summary>
        /// Gives an 8bpp bitmap a gray ramp in which entry i becomes the opaque colour (i, i, i).
        /// Image.Palette returns a copy, so the edited palette has to be assigned back for it to
        /// take effect.
        /// </summary>
        private static void CreatePalette(Bitmap image)
        {
            ColorPalette cp = image.Palette;
            for (int i = 0; i <= 0xFF; i++)
            {
                cp.Entries[i] = Color.FromArgb(i, i, i);
            }
            image.Palette = cp;
        }

        /// <summary>
        /// Copies each pixel's alpha byte into its red byte, skipping pixels inside excluded when
        /// it is given.
        /// </summary>
        private unsafe void AlphaToRed(Rectangle? excluded)
        {
            Rectangle domain = Domain; 
            BitmapData bitmapData = Bitmap.LockBits(domain, ImageLockMode.ReadWrite, Bitmap.PixelFormat);
            // The stride is divided by BytesPerPixel32bpp because ptr steps whole 32-bit pixels. The bitmap
            // must be 32bpp.
            int stride = bitmapData.Stride / BytesPerPixel32bpp;
            uint* ptr = (uint*)bitmapData.Scan0;
            for (int row = 0; row < domain.Height; row++)
            {
                for (int column = 0; column < domain.Width; column++)
                {
                    if (excluded != null)
                    {
                        if (column >= excluded.Value.Left &&
                            column < excluded.Value.Right &&
                            row >= excluded.Value.Top &&
                            row < excluded.Value.Bottom)
                        {
                            continue;
                        }
                    }
                    AlphaToRed(ptr + column); 
                }
                ptr += stride; 
            }
            Bitmap.UnlockBits(bitmapData); 
        }

        /// <summary>
        /// Keeps alpha, green and blue, and replaces red with alpha. Example: 0x80112233 becomes
        /// 0x80802233.
        /// </summary>
        private static unsafe void AlphaToRed(uint* ptr)
        {
            uint val = (*ptr) & 0xFF00FFFF;
            uint alpha = ((*ptr) & 0xFF000000) >> 8;
            *ptr = val | alpha;
        }
        
        /// <summary>
        /// The reverse direction: alpha takes red's value and the colour bytes stay. Example:
        /// 0x80112233 becomes 0x11112233.
        /// </summary>
        private static unsafe void RedToAlpha(uint* ptr)
        {
            uint val = (*ptr) & 0x00FFFFFF;
            uint alpha = ((*ptr) & 0x00FF0000) << 8; 
            *ptr = val | alpha;
        }
        #endregion

        /// <summary>
        /// Interface clone: null when there is no bitmap, otherwise a full copy that keeps this
        /// image's Name.
        /// </summary>
        public TubeContracts.Imaging.IImage Clone()
        {
            if (Bitmap == null)
            {
                return null; 
            }
            return Clone(this.Name);
        }

        /// <summary>
        /// Short description with size and pixel format. It reads Bitmap, so a bitmap has to be
        /// set.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(Image)}: Width: {Width}, Height: {Height}, Format: {Bitmap.PixelFormat}";
        }
    }
}
