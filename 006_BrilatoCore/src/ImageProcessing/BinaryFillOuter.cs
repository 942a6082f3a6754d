using System;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Fills every background area that touches the border, one border seed at a time, until no
	/// border background pixel is left.
	/// </summary>
	public class BinaryFillOuter : BinaryImageTask
	{
		/// <summary>
		/// Must hold stride*height bytes, because each pass copies the whole target into it.
		/// </summary>
		private IntPtr temporaryBuffer;

		public BinaryFillOuter(IntPtr temporaryBuffer) => this.temporaryBuffer = temporaryBuffer;

		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			Point? seed = FindBackgroundPixelOnBorder(sourceImagePointer, stride, width, height);
			// If no pixel on the border is background, the target is left untouched.
			if(!seed.HasValue) return;
			BinaryFill binaryFill = new BinaryFill(seed.Value) { SuppressFillTargetWithBackground = true };
			ImageTask.FillImageData(targetImagePointer, 255, stride* (long)height);
			binaryFill.Execute(sourceImagePointer, targetImagePointer, stride, width, height);
			while(seed.HasValue)
			{
				// Each pass searches the filled target for border background left over, so the
				// loop ends once all border regions are filled.
				seed = FindBackgroundPixelOnBorder(targetImagePointer, stride, width, height);
				if(seed.HasValue)
				{
					// The fill needs a separate source, so it reads a snapshot of the target and
					// writes back into the target.
					ImageTask.CopyImageData(targetImagePointer, temporaryBuffer, stride * height);
					binaryFill.Seed = seed.Value;
					binaryFill.Execute(temporaryBuffer, targetImagePointer, stride, width, height);
				}
			}
		}
	}
}
