using System;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Erosion through the shared routine, selected by passing 255 where the dilate tasks pass 0.
	/// The background is 255.
	/// </summary>
	public class BinaryErode: BinaryKernelTask
	{
		/// <summary>
		/// Creates a binary erosion struct that writes the source image to the target image.
		/// </summary>
		public BinaryErode() { }
		/// <summary>
		/// Creates a binary erosion struct with the eroded other erosion the given kernel size and writes the source image to the target image.
		/// </summary>
		public BinaryErode(int kernelSize): base(kernelSize) { }
		/// <summary>
		/// Creates a binary erosion struct with the glven kernel and writes the source image to the target image.
		/// </summary>
		public BinaryErode(Kernel kernel): base(kernel) { }
		/// <summary>
		/// Erodes the binary image. It erodes the edges of the image, in most cases the boundary. The result is a
		/// boundary image with the ideally darken pixels (which background is 255 in the array).
		/// Note: Use <calssRef cref="ImageTask.FillImageData(IntPtr, byte, long)" /> to set an image fully to the background color.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height) => ErodeDilate(sourceImagePointer, targetImagePointer, stride, width, height, kernel, 255);
    }
}
