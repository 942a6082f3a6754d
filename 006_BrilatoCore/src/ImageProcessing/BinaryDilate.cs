using System;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Implements binary dilation meaning the white space is growing and black objects gets smaller. Holes smaller then  a max length
    /// of (2*kernelSize + 1) will disapper.
    /// THe implementation checks for "forbidden" values of (255, 0, raw 221) for the whole kernel and does nothing if those values are contained
    /// in the kernel.
    /// Attention: Source and target image must have different adresses.
    /// </summary>
    public class BinaryDilate : BinaryKernelTask
    {
        public BinaryDilate() { }
        public BinaryDilate(int kernelSize) : base(kernelSize) { }
        public BinaryDilate(Kernel kernel) : base(kernel) { }

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // The zero mask selects the dilation variant of the shared erode/dilate routine.
            ErodeDilate(sourceImagePointer, targetImagePointer, stride, width, height, kernel, 0b00000000);
        }
    }
}
