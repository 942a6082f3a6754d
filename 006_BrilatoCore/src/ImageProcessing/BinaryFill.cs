using System;
using System.Collections;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Seed fill confined to the ROI: source foreground pixels reachable from Seed are written as 0
	/// into the target, and the target is used as the visited map.
	/// </summary>
	public class BinaryFill: BinaryImageTask
	{
		/// <summary>
		/// Creates a binary fill task with the given seed as origin.
		/// Use the <see cref="Seed"/> to receive or overwrite it.
		/// </summary>
		public BinaryFill(Point seed) => Seed = seed;
		/// <summary>
		/// Returns or sets the seed pixel where the fills origins.
		/// Note: It must fit in the given width and height in the <see cref="Execute"/> method.
		/// </summary>
		public Point Seed { get; set; }
		/// <summary>
		/// Returns or writes if the task dont writes the background areas to the target image pointer. This is mainly
		/// to make the task think the target image pointer is empty, where it is filled with the previous executions.
		/// </summary>
		public bool SuppressFillTargetWithBackground { get; set; }
		/// <summary>
		/// The 3x3 windows are reused on every pop, so one instance must not run on two threads at
		/// once.
		/// </summary>
		Kernel kernelSource = new Kernel(3), kernelTarget = new Kernel(3), kernelFill = new Kernel(KernelFill);
		/// <summary>
		/// Fills the source image to the target image from the <see cref="Seed"/> point.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			var executionInfo = GetExecutionInfo(width, height);
			Rectangle Roi = executionInfo.Roi;
			Stack stack = new Stack();
			// When suppressed, pixels already 0 in the target from earlier runs count as visited
			// and are not filled again.
			if(!SuppressFillTargetWithBackground) unsafe { ImageTask.FillImageData((IntPtr)((byte*)targetImagePointer + Roi.Top * stride + Roi.Left), 255, stride, Roi.Height, Roi.Width); }
			unsafe
			{
				byte* ptrLineSrc = (byte*)sourceImagePointer;
				byte* ptrLineDst = (byte*)targetImagePointer;
				Point currentPoint = Seed;
				stack.Push(currentPoint);
				// Marking the seed before the loop keeps it from being pushed a second time; the
				// seed is not checked against the source or the ROI.
				ptrLineDst[((long)currentPoint.Y * stride + currentPoint.X)] = 0;
				while(stack.Count > 0)
				{
					currentPoint = (Point)stack.Pop();
					var index = currentPoint.Y * stride + currentPoint.X;
					var ptrSrc = ptrLineSrc + index;
					var ptrDst = ptrLineDst + index;
					kernelSource.FillBackgroundOnBoundary((IntPtr)ptrSrc, 1, currentPoint.X, currentPoint.Y, stride, Roi);
					kernelTarget.FillBackgroundOnBoundary((IntPtr)ptrDst, 1, currentPoint.X, currentPoint.Y, stride, Roi);
					// Growing the target window by the fill kernel and masking it with the source
					// window yields the neighbours that may be filled next.
					kernelTarget.Dilate(kernelFill);
					kernelTarget.Intersect(kernelSource);
					WriteKernelDataAndPushForegroundPixel(kernelTarget, stack, ptrLineDst, currentPoint.X, currentPoint.Y, stride, width, height, Roi);
				}
			}
		}
	}
}
