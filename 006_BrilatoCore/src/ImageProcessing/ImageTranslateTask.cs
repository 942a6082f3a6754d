/*
 * Base for tasks that copy or convert the Roi of a source image into a target image at a shifted
 * position. TargetStartLocation is the Roi's top-left plus TargetImageOffset, and the line and
 * pixel counts clip the Roi so nothing is written past TargetImageSize. The pointer helpers return
 * the source address of the Roi's corner and the target address of TargetStartLocation, for gray
 * byte and 32-bit color layouts. Roi must be set before any of these members are used, as they
 * read Roi.Value.
 */
using System;
using System.Drawing;

namespace Brilato.Core.ImageProcessing {

    public abstract class ImageTranslateTask : ImageTask {
        public Point TargetImageOffset { get; set; }
        protected virtual Point TargetStartLocation {
            get {
                return new Point(Roi.Value.Left + TargetImageOffset.X, Roi.Value.Top + TargetImageOffset.Y);
            }
        }
        public Size TargetImageSize { get; set; }
        /// <summary>
        /// Clips to the target's bottom edge; e.g. a Roi of height 100 at top 20, with offset y 30
        /// in a 120-high target, starts at 50 and processes 70 lines.
        /// </summary>
        protected int NumberOfLinesToProcess {
            get {
                return Math.Min(Roi.Value.Height, TargetImageSize.Height - TargetStartLocation.Y);
            }
        }
        protected int NumberOfPixelToProcessPerLine {
            get {
                return Math.Min(Roi.Value.Width, TargetImageSize.Width - TargetStartLocation.X);
            }
        }
        /// <summary>
        /// Gray pixels take one byte and color pixels four.
        /// </summary>
        protected int GetNumberOfBytesToProcessPerLine(bool isGray) {
            if (isGray) {
                return NumberOfPixelToProcessPerLine;
            }
            return NumberOfPixelToProcessPerLine * sizeof(UInt32);
        }

        /// <summary>
        /// Keeps any positive dimension already set in TargetImageSize and fills the others from
        /// width and height, so an unset size means the source size.
        /// </summary>
        protected void CheckTargetImageSize(int width, int height) {
            Size checkedSize = new Size(width, height);
            if (TargetImageSize.Width > 0) {
                checkedSize.Width = TargetImageSize.Width;
            }
            if (TargetImageSize.Height > 0) {
                checkedSize.Height = TargetImageSize.Height;
            }
            TargetImageSize = checkedSize;
        }

        protected unsafe void GetStartPointersGray(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out byte* ptrSrc, out byte* ptrDst) {
            ptrSrc = GetSourcePointerGray(sourceImagePointer, strideSrc);
            ptrDst = GetTargetPointerGray(targetImagePointer, strideDst);
        }

        protected unsafe void GetStartPointersColorToColor(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out uint* ptrSrc, out uint* ptrDst) {
            ptrSrc = GetSourcePointerColor(sourceImagePointer, strideSrc);
            ptrDst = GetTargetPointerColor(targetImagePointer, strideDst);
        }

        protected unsafe void GetStartPointersColorToGrayscale(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out uint* ptrSrc, out byte* ptrDst) {
            ptrSrc = GetSourcePointerColor(sourceImagePointer, strideSrc);
            ptrDst = GetTargetPointerGray(targetImagePointer, strideDst);
        }

        protected unsafe void GetStartPointersGrayscaleToColor(IntPtr sourceImagePointer, IntPtr targetImagePointer, int strideSrc, int strideDst, out byte* ptrSrc, out uint* ptrDst) {
            ptrSrc = GetSourcePointerGray(sourceImagePointer, strideSrc);
            ptrDst = GetTargetPointerColor(targetImagePointer, strideDst);
        }

        protected unsafe byte* GetSourcePointerGray(IntPtr sourceImagePointer, int stride) {
            var rect = Roi.Value;
            long left = rect.X;
            long top = rect.Y;
            return (byte*)sourceImagePointer + (left + top * stride);
        }

        /// <summary>
        /// The arithmetic is on UInt32, so stride here counts pixels, not bytes; the gray variants
        /// take stride in bytes.
        /// </summary>
        protected unsafe UInt32* GetSourcePointerColor(IntPtr sourceImagePointer, int stride) {
            var rect = Roi.Value;
            long left = rect.X;
            long top = rect.Y;
            return (UInt32*)sourceImagePointer + (left + top * stride);
        }

        protected unsafe byte* GetTargetPointerGray(IntPtr targetImagePointer, int stride) {
            long left = TargetStartLocation.X;
            long top = TargetStartLocation.Y;
            return (byte*)targetImagePointer + (left + top * stride);
        }

        protected unsafe UInt32* GetTargetPointerColor(IntPtr targetImagePointer, int stride) {
            long left = TargetStartLocation.X;
            long top = TargetStartLocation.Y;
            return (UInt32*)targetImagePointer + (left + top * stride);
        }
    }
}
