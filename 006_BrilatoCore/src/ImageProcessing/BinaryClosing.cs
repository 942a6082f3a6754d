using System;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Combination/ queueing of dilate and erode: A white spot smaller then the given kernel size will vanish
    /// Source and target must have different adresses.
    /// </summary>
    public class BinaryClosing : BinaryDilate
    {
        public BinaryClosing() { }
        public BinaryClosing(int kernelSize) : base(kernelSize) { }
        public BinaryClosing(Kernel kernel) : base(kernel) { }
        /// <summary>
        /// Dilate's result is copied back over the source before eroding, so the caller's source
        /// image is overwritten.
        /// </summary>
        public override bool ChangesSourceImage => true;
      

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            base.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
            // The erosion reads the dilated image from the source buffer and writes the final
            // result to the target. This is why the two buffers must differ.
            CopyImageData(targetImagePointer, sourceImagePointer, stride * height);

            // The erosion uses the same kernel size and ROI as the dilation, so a spot erased by
            // dilation is not restored.
            BinaryErode erodeTask = new (kernel.Size);
            erodeTask.Roi = Roi;
            erodeTask.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
        }
    }
}
