/*
 * Lets System.Drawing brushes paint filled shapes into the pixels of a WPF WriteableBitmap. An
 * Image is created once from the bitmap's back buffer pointer. Each fill then locks the bitmap,
 * draws through that Image, marks the whole bitmap dirty and unlocks it so WPF shows the change.
 */
using Brilato.Core.ImageProcessing;
using System.Windows.Interop;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;


namespace Brilato.Core.ImageProcessing
{
    public class WpfImageEx : WpfImage
    {
        /// <summary>
        /// Created from writeable.BackBuffer with the size known at construction, and never
        /// rebuilt.
        /// </summary>
        protected Image gdiImage;
        protected CopyImagePart copyTask = new CopyImagePart();
        
        public WpfImageEx(int width, int height)
            : base(width, height)
        {
            InitializeGdiImage(width, height);
        }

        public WpfImageEx(Image image)
            : base(image)
        {
            // The size is read from the base class's bitmap, whose Width and Height are doubles
            // and are truncated by the cast.
            InitializeGdiImage((int)writeable.Width, (int)writeable.Height);
        }

        protected void InitializeGdiImage(int width, int height)
        {
            gdiImage = new Image(writeable.BackBuffer, width, height, false, "gdiBuffer");
        }

        protected System.Drawing.Size Size
        {
            get { return new System.Drawing.Size(this.Width, this.Height); }
        }

        public void FillRectangle(System.Drawing.Brush brush, System.Drawing.Rectangle rectangle)
        {
            System.Drawing.Size size = this.Size;

            // AddDirtyRect is only valid between Lock and Unlock. The rect always spans the whole
            // bitmap whatever the shape's size, for example (0, 0, 640, 480) for a 640x480 image.
            // The same order is used in each fill method below.
            writeable.Lock();
            gdiImage.FillRectangle(brush, rectangle);
            writeable.AddDirtyRect(new System.Windows.Int32Rect(0, 0, size.Width, size.Height));
            writeable.Unlock();
        }

        public void FillEllipse(System.Drawing.Brush brush, System.Drawing.Rectangle rectangle)
        {
            System.Drawing.Size size = this.Size;

            writeable.Lock();
            gdiImage.FillEllipse(brush, rectangle);
            writeable.AddDirtyRect(new System.Windows.Int32Rect(0, 0, size.Width, size.Height));
            writeable.Unlock();
        }

        public void FillPolygon(System.Drawing.Brush brush, System.Drawing.Point[] points)
        {
            System.Drawing.Size size = this.Size;

            writeable.Lock();
            gdiImage.FillPolygon(brush, points);
            writeable.AddDirtyRect(new System.Windows.Int32Rect(0, 0, size.Width, size.Height));
            writeable.Unlock();
        }

    
    }
}
