using System;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Dilation done as separate horizontal and vertical passes; the value 0 passed to the shared
	/// routine selects dilation, while 255 selects erosion.
	/// </summary>
	public class BinaryDilateSeparableFilter: BinaryKernelTask
	{
		/// <summary>
		/// Creates a binary dilatation struct that writes the source image to the target image.
		/// </summary>
		public BinaryDilateSeparableFilter() { }
		/// <summary>
		/// Creates a binary dilatation struct with the dilated other dilatation the given kernel size and writes the source image to the target image.
		/// </summary>
		public BinaryDilateSeparableFilter(int kernelSize): base(kernelSize) { }
		/// <summary>
		/// Creates a binary dilatation struct with the glven kernel and writes the source image to the target image.
		/// </summary>
		public BinaryDilateSeparableFilter(Kernel kernel): base(kernel) { }
		/// <summary>
		/// Dilates the binary image. It creates a larger version of the first image with each kernel values.
		/// The result is a source image array with the enlarged pixels (which background is described as 255 in the array).
		/// Note: Use <calssRef cref="ImageTask.FillImageData(IntPtr, byte, long)" /> to set an image fully to the background color.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height) => ErodeDilateSeparableFilter(sourceImagePointer, targetImagePointer, stride, width, height, kernel, 0);
	}
}
