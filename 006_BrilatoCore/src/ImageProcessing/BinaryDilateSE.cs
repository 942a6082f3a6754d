using System;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Dilation driven by a separate structuring element; the foreground value 0 and the background
	/// value 255 are passed in that order to the shared erode/dilate routine.
	/// </summary>
	public class BinaryDilateSE: BinaryDilate
	{
		public BinaryDilateSE(Kernel structuringElement) => StructuringElement = structuringElement;
		/// <summary>
		/// Creates a binary dilatation structuring element struct with the given structuring element and the given kernel size
		/// dilates them with the  the given Kernel and writes the source image to the target image.
		/// </summary>
		public BinaryDilateSE(Kernel structuringElement, int kernelSize): base(kernelSize) => StructuringElement = structuringElement;
		 /// <summary>
		/// Creates a binary dilatation struct with the given kernel and a structuring element and writes the source image to the target image.
		/// </summary>
		public BinaryDilateSE(Kernel structuringElement, Kernel kernel): base(kernel) => StructuringElement = structuringElement;
		/// <summary>
		/// Set only by the constructors; the erode subclass stores its own element in the same way.
		/// </summary>
		protected Kernel StructuringElement { get; private set; }
		/// <summary>
		/// Dilates the binary image. The structuring element will be the same looking as the kernel.
		/// The result is a source image array with the ideally darken pixels (which background is described as 255 in the array).
		/// Note: Use <calssRef cref="ImageTask.FillImageData(IntPtr, byte, long)" /> to set an image fully to the background color.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height) => ErodeDilate(sourceImagePointer, targetImagePointer, stride, width, height, kernel, StructuringElement, 0, 255);
    }
}
