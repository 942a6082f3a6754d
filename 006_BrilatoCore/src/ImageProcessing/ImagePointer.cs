/*
 * Calls source.Lock on construction and hands the returned data back to source.UnLock on Dispose.
 * In between, the pointer, stride and bytes per pixel are read from that lock data.
 * ImagePointerData is a plain settable holder for such data.
 */
using System;
using TubeContracts.Imaging;
using System.Drawing;

namespace Brilato.Core.ImageProcessing {

    public class ImagePointer : IDisposable {

        private IImage source;
        private IImagePointerData data;

        /// <summary>
        /// The lock is taken at once, so each instance should be disposed to release it.
        /// </summary>
        public ImagePointer(IImage source) {
            this.source = source;
            data = source.Lock();
        }

        public int ImageStride {
            get {
                return data.ImageStride;
            }
        }

        public int BytesPerPixel {
            get {
                return data.BytesPerPixel;
            }
        }

        public IntPtr Pointer {
            get {
                return data.Pointer;
            }
        }

        /// <summary>
        /// Gives the byte address of a pixel as x * BytesPerPixel + y * ImageStride, computed in
        /// long so large images do not overflow int; e.g. (3,2) with 4 bytes per pixel and stride
        /// 100 is 212 bytes in. The default location (0,0) is the buffer start, and coordinates are
        /// not checked.
        /// </summary>
        public unsafe byte* GetLocationPointer(Point location = new Point()) {
            long x = location.X;
            long y = location.Y;
            return (byte*)Pointer + (x * data.BytesPerPixel + y * data.ImageStride);
        }

        /// <summary>
        /// Unlocks only once, because source and data are then null; later Dispose calls do
        /// nothing, and the properties throw NullReferenceException.
        /// </summary>
        public void Dispose() {
            if (source != null) {
                source.UnLock(data);
                source = null;
                data = null;
            }
        }
    }

    public class ImagePointerData : IImagePointerData {

        public int BytesPerPixel { get; set; }

        public int Height { get; set; }

        public int ImageStride { get; set; }

        public int Width { get; set; }

        public object LockObject { get; set; }

        public IntPtr Pointer { get; set; }
    }
}
