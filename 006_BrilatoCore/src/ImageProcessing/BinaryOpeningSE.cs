using System;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Opening with a structuring element: erosion, then dilation with the same structuring
    /// element, kernel size and ROI.
    /// </summary>
    public class BinaryOpeningSE : BinaryErodeSE
    {
        public BinaryOpeningSE(Kernel structuringElement) : base(structuringElement)
        {
        }
        public BinaryOpeningSE(Kernel structuringElement, int kernelSize) : base(structuringElement, kernelSize)
        {
        }
        public BinaryOpeningSE(Kernel structuringElement, Kernel kernel) : base(structuringElement, kernel)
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

            // Both the structuring element and the kernel size are passed on, so the dilation
            // mirrors the erosion. The kernel contents are not passed.
            BinaryDilateSE dilate = new BinaryDilateSE(StructuringElement, kernel.Size);
            dilate.Roi = Roi;
            dilate.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
    }
}
