using System;
using System.Collections.Generic;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
	/// <summary>
	/// Collects foreground pixels within the ROI that count as line ends, according to
	/// IsEndPointAdvanced on their 3x3 neighbourhood.
	/// </summary>
	public class BinaryFindEndPoints: BinaryImageTask
	{
		private Kernel kernel = new Kernel(3);
		private List<Point> pointsFound = new List<Point>();
		/// <summary>
		/// Gets the pixelpoints of the source image, where are end segments (means, that there is only one foreground pixels to the 8 neigbored pixels).
		/// </summary>
		public List<Point> PointsFound { get => pointsFound; }
		/// <summary>
		/// Executes the task.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			var executionInfo = GetExecutionInfo(width, height);
			Rectangle Roi = executionInfo.Roi;
			// Clearing first makes PointsFound hold only the result of the latest run.
			pointsFound.Clear();
			unsafe
			{
				byte* lineData = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
				for(int y = Roi.Top; y < Roi.Bottom; y++)
				{
					byte* data = lineData;
					for(int x = Roi.Left; x < Roi.Right; x++, data++)
						if(*data != 255)
						{
							// Bounds are the full image, not the ROI, so neighbours outside the
							// ROI still count.
							kernel.FillBackgroundOnBoundary((IntPtr)data, 1, x, y, stride, width, height);
							if(IsEndPointAdvanced(kernel)) pointsFound.Add(new Point(x, y));
						}
					lineData += stride;
				}
			}
		}
	}
}
