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
		/// Must hold stride*height bytes, because each pass writes a snapshot of the whole target into it.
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
				// Each pass takes a snapshot of the filled target with the source foreground put
				// back and searches it for border background left over, so the loop ends once all
				// border regions are filled.
				((ImageTask)new And { SourceImagePointer2 = sourceImagePointer }).Execute(targetImagePointer, temporaryBuffer, stride, width, height);
				seed = FindBackgroundPixelOnBorder(temporaryBuffer, stride, width, height);
				if(seed.HasValue)
				{
					// The fill needs a separate source, so it reads the snapshot and writes back
					// into the target.
					binaryFill.Seed = seed.Value;
					binaryFill.Execute(temporaryBuffer, targetImagePointer, stride, width, height);
				}
			}
		}
	}
}
