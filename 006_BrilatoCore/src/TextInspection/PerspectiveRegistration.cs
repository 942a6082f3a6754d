using System;
using System.Drawing;
using System.Drawing.Imaging;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Brilato.Core.ImageProcessing;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.TextInspection
{
    /// <summary>Perspective registration of images</summary>
    public static class PerspectiveRegistration
    {
        /// <summary>Registers a "live" image into a "memory" image</summary>
        /// <param name="liveImage">Original image</param>
        /// <param name="registeredImage">Registered, "memory" image</param>
        /// <exception cref="ArgumentNullException">Thrown when an image <b>null</b></exception>
        public static void RegisterImage(Image liveImage, Image registeredImage)
        {
            if (liveImage == null) throw new ArgumentNullException("liveImage");
            if (registeredImage == null) throw new ArgumentNullException("registeredImage");

            // The Mats below wrap both bitmaps with the live image's width and height, so the
            // registered image is expected to have the same size.
            int width = liveImage.Width;
            int height = liveImage.Height;

            // Memory location of 4 registration marks. If location is moved, translate influence the registration
            PointF[] dstPnts = new PointF[]
            {
                new PointF(1488,  80),
                new PointF(1279, 652),
                new PointF(3378,  88),
                new PointF(3169, 660)
            };

            // Location of registration mark in the current image.
            var srcPnt = new PointF[]
            {
                new PointF(1488,  80-2),
                new PointF(1279, 652-3),
                new PointF(3378,  88-2),
                new PointF(3170, 660-3)
            };


            // Compute transformation matrix
            using (Mat transformMat = CvInvoke.GetPerspectiveTransform(srcPnt, dstPnts))
            {
                // We use pointers direct to image data because the Emgu.CV.Mat constructor from Bitmap copy image
                // The image always 32-bit depth - 4 channels (BGR0)
                BitmapData liveData = liveImage.Lock();
                // This Mat only wraps the locked bits, so liveImage must stay locked until the Mat
                // is disposed.
                using (Mat liveMat = new Mat(height, width, DepthType.Cv8U, 4, liveData.Scan0, liveData.Stride))
                {
                    BitmapData registeredData = registeredImage.Lock();
                    // The warp writes straight into registeredImage's pixels through this wrapper;
                    // no copy back is needed.
                    using (Mat registeredMat = new Mat(height, width, DepthType.Cv8U, 4, registeredData.Scan0, registeredData.Stride))
                    {
                        // Performm perspective transformation
                        CvInvoke.WarpPerspective(liveMat, registeredMat, transformMat, registeredImage.Size);
                    }
                    // Unlock only after both wrapping Mats are done with the pixel pointers.
                    liveImage.Unlock(liveData);
                    registeredImage.Unlock(registeredData);
                }
            }
        }
    }
}
