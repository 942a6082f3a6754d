using System;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Combination/ queueing of dilate and erode: A white spot smaller then the given kernel size will vanish
    /// Source and target must have different adresses.
    /// </summary>
    public class BinaryClosingSE : BinaryDilateSE
    {
        public BinaryClosingSE(Kernel structuringElement) : base(structuringElement) { }
        public BinaryClosingSE(Kernel structuringElement, int kernelSize) : base(structuringElement, kernelSize) { }
        public BinaryClosingSE(Kernel structuringElement, Kernel kernel) : base(structuringElement, kernel) { }

        /// <summary>
        /// The dilated intermediate is written into the source buffer, so the caller's source image
        /// is overwritten.
        /// </summary>
        public override bool ChangesSourceImage => true;
      

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            base.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
            CopyImageData(targetImagePointer, sourceImagePointer, stride * height);

            // The erosion uses the same structuring element, kernel size and ROI as the preceding
            // dilation.
            BinaryErodeSE erodeTask = new (StructuringElement, kernel.Size);
            erodeTask.Roi = Roi;
            erodeTask.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
    }
}
