using System;
using System.Collections;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Marks with 0 in the target every pixel that has the seed's source value and is 4/8-connected
	/// to the seed (per AddValidNeighboursToStack), whether that value is foreground or background.
	/// </summary>
	public class BinaryFloodFill : BinaryImageTask
	{
		/// <summary>
		/// Creates a binary fill task with the given seed as origin.
		/// Use the <see cref="Seed"/> to receive or overwrite it.
		/// </summary>
		public BinaryFloodFill(Point seed) => Seed = seed;
		/// <summary>
		/// Returns or sets the seed pixel where the fills origins.
		/// Note: It must fit in the given width and height in the <see cref="Execute"/> method.
		/// </summary>
		public Point Seed { get; set; }
		/// <summary>
		/// Fills the source image with the same color as the seed color wich is used for all touching pixels to the target image from the <see cref="Seed"/> point.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			Stack stack = new Stack();
			// The whole target is cleared to 255 because a value other than 0 means the pixel has
			// not been visited.
			ImageTask.FillImageData(targetImagePointer, 255, stride * (long)height);
			unsafe
			{
				byte* ptrLineSrc = (byte*)sourceImagePointer;
				byte* ptrLineDst = (byte*)targetImagePointer;
				Point currentPoint = Seed;
				stack.Push(currentPoint);
				int index = currentPoint.Y * stride + currentPoint.X;
				// The fill colour is taken from the seed itself, so a seed on background fills
				// background.
				byte fillColor = ptrLineSrc[index];
				while(stack.Count > 0)
				{
					currentPoint = (Point)stack.Pop();
					index = currentPoint.Y * stride + currentPoint.X;
					var ptrSrc = ptrLineSrc + index;
					var ptrDst = ptrLineDst + index;
					// The check is made on pop, so a pixel can be pushed more than once, but it is
					// processed only once.
					if(*ptrSrc == fillColor && *ptrDst != 0)
					{
						(*ptrDst) = 0;
						ImageTask.AddValidNeighboursToStack(stack, currentPoint, width, height);
					}
				}
			}
		}
	}
}
