using System;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Derives from BinaryDilate yet erodes, because Execute passes 255 and 0 in reverse order to
	/// the dilate SE variant.
	/// </summary>
	public class BinaryErodeSE: BinaryDilate
	{
		public BinaryErodeSE(Kernel structuringElement) => StructuringElement = structuringElement;
		/// <summary>
		/// Creates a binary erosion struct with the eroded other erosion the given kernel size and writes the source image to the target image.
		/// </summary>
		public BinaryErodeSE(Kernel structuringElement, int kernelSize): base(kernelSize) => StructuringElement = structuringElement;
		/// <summary>
		/// Creates a binary erosion struct with the glven kernel and writes the source image to the target image.
		/// </summary>
		public BinaryErodeSE(Kernel structuringElement, Kernel kernel): base(kernel) => StructuringElement = structuringElement;
		/// <summary>
		/// Set only by the constructors and passed to the shared routine on every Execute.
		/// </summary>
		protected Kernel StructuringElement { get; private set; }
		/// <summary>
		/// Erodes the binary image with the structuring element.
		/// The result is a source image array with the ideally darken pixels (which background is described as 255 in the array).
		/// Note: Use <calssRef cref="ImageTask.FillImageData(IntPtr, byte, long)" /> to set an image fully to the background color.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height) => ErodeDilate(sourceImagePointer, targetImagePointer, stride, width, height, kernel, StructuringElement, 255, 0);
    }
}
