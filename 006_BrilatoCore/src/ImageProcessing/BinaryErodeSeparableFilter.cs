using System;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Separable erosion; it differs from the separable dilation only in the value 255 passed to
	/// the shared routine.
	/// </summary>
	public class BinaryErodeSeparableFilter: BinaryKernelTask
	{
		/// <summary>
		/// Creates a binary erosion struct that writes the source image to the target image.
		/// </summary>
		public BinaryErodeSeparableFilter() { }
		/// <summary>
		/// Creates a binary erosion struct with the eroded other erosion the given kernel size and writes the source image to the target image.
		/// </summary>
		public BinaryErodeSeparableFilter(int kernelSize): base(kernelSize) { }
		/// <summary>
		/// Creates a binary erosion struct with the glven kernel and writes the source image to the target image.
		/// </summary>
		public BinaryErodeSeparableFilter(Kernel kernel): base(kernel) { }
		/// <summary>
		/// Erodes the binary image. It erodes the edges of the image, in most cases the boundary. The result is a
		/// boundary image with the ideally darken pixels (which background is 255 in the array).
		/// Note: It uses the kernel size to left and right, to the top and to the bottom and writes the image fully to the target image.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height) => ErodeDilateSeparableFilter(sourceImagePointer, targetImagePointer, stride, width, height, kernel, 255);
	}
}
