using System;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Opening runs an erosion first and then a dilation over the same ROI, using the kernel size
    /// of this instance.
    /// </summary>
    public class BinaryOpening : BinaryErode
    {
        public BinaryOpening()
        {
        }
        public BinaryOpening(int kernelSize) : base(kernelSize)
        {
        }
        public BinaryOpening(Kernel kernel) : base(kernel)
        {
        }

        /// <summary>
        /// Reports true because the eroded result is copied back into the source before the
        /// dilation.
        /// </summary>
        public override bool ChangesSourceImage
        {
            get
            {
                return true;
            }
        }

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            base.Execute(sourceImagePointer, targetImagePointer, stride, width, height);

            // base.execute() results only in an output image. Source image remain unchanged. To get connected output structures,
            // source also has to be updated, which is copy of current target image.
            CopyImageData(targetImagePointer, sourceImagePointer, stride * height);

            // The dilation gets only the kernel size. The contents of this kernel are not passed
            // on.
            BinaryDilate dilate = new BinaryDilate(kernel.Size);
            // The same ROI keeps the dilation limited to the region that was eroded.
            dilate.Roi = Roi;
            dilate.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
    }
}
