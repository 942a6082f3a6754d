/*
 * Labels the foreground components inside the ROI into a 32-bit label image, flags the labels
 * whose bounding box passes the size test, and paints only those components before filling from
 * Seed. With Inverted unset, the kept components go to the target, the fill runs from the target
 * into the source, and BinaryInvert writes the source back into the target. With Inverted set, the
 * two buffers swap roles and the fill result stays in the target without inversion. The source is
 * overwritten in both modes.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace Brilato.Core.ImageProcessing
{
	public class BinaryGetSeparatedComponents32 : BinaryImageTask
	{
		public BinaryGetSeparatedComponents32()
		{
			MinimumSize = 50;
		}
		/// <summary>
		/// Must hold width ints per row for at least the ROI rows; its row pitch is width, not
		/// stride.
		/// </summary>
		public IntPtr LabelImage32bpp { get; set; }
		/// <summary>
		/// MinimumSize defaults to 50 pixels.
		/// </summary>
		public int MinimumSize { get; set; }
		public bool Inverted { get; set; }
		/// <summary>
		/// When true, a component is dropped if either side is below MinimumSize; otherwise it is
		/// dropped only if both sides are.
		/// </summary>
		public bool IsExclusionCriterionWidthOrHeight { get; set; }
		/// <summary>
		/// Returns or sets the seed pixel where the fills origins.
		/// Note: It must fit in the given width and height in the <see cref="Execute"/> method.
		/// </summary>
		public Point Seed { get; set; }
		/// <summary>
		/// Returns or sets a value that indicates if all boundary pixels are checked, so that there is no seed required.
		/// </summary>
		public bool CheckAllContourPixel { get; set; }
		/// <summary>
		/// Returns if this task needs to write imageData to the source image pointer.
		/// </summary>
		public override bool ChangesSourceImage => true;
		/// <summary>
		/// Fills the components that are big enough to the target image.
		/// </summary>
		public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			ExecutionInfo executionInfo = GetExecutionInfo(width, height);
			var roi = executionInfo.Roi;
			Stack stackSearch = new Stack();
			// Indexed by label number; a true entry marks a component to keep.
			bool[] validLabelsFlag = new bool[roi.Width * roi.Height];
			bool anyComponentFound = false;
			int label = 0;
			long BufferSize = stride * (long)height;
			ImageTask.FillImageData(targetImagePointer, 255, BufferSize);
			byte* ptrLineDst = (byte*)targetImagePointer + roi.Top * stride + roi.Left;
			int* ptrLineLabel = (int*)LabelImage32bpp + roi.Top * width + roi.Left;
			ImageTask.FillImageData((IntPtr)ptrLineDst, 255, stride, roi.Height, roi.Width);
			// Writing 255 into all four bytes of each int sets every ROI label to -1, the
			// unvisited marker tested below.
			ImageTask.FillImageData((IntPtr)ptrLineLabel, 255, width * 4, roi.Height, roi.Width * 4);
			ImageTask.WriteDebugImageAction?.Invoke("ccl32_source", sourceImagePointer, stride, width, height);
			ImageTask.WriteDebugImageAction?.Invoke("ccl32_label_init", LabelImage32bpp, stride * 4, width, height);
			ImageTask.WriteDebugImageAction?.Invoke("ccl32_target_init", targetImagePointer, stride, width, height);
			byte* ptrSrcBase = (byte*)sourceImagePointer;
			int* ptrIdxBase = (int*)LabelImage32bpp;
			byte* ptrLineSrc = ptrSrcBase + roi.Top * stride;
			int* ptrLineIdx = ptrIdxBase + roi.Top * width;
			for(int i = roi.Top; i < roi.Bottom; i++)
			{
				for(int j = roi.Left; j < roi.Right; j++)
				{
					var ptrSrc = ptrLineSrc + j;
					var ptrIdx = ptrLineIdx + j;
					if(*ptrSrc == 0 && *ptrIdx == -1)
					{
						int minY = i, minX = j, maxY = i, maxX = j;
						label++;
						stackSearch.Push(new Point(j, i));
						while(stackSearch.Count > 0)
						{
							var currentPoint = (Point)stackSearch.Pop();
							// At the ROI edges the neighbour range shrinks, so a pixel at the
							// ROI's top-left corner checks only offsets 0 and +1 in each
							// direction, and the trace never leaves the ROI.
							var yStart = (currentPoint.Y == roi.Top) ? 0 : -1;
							var yEnd = (currentPoint.Y == roi.Bottom - 1) ? 0 : 1;
							var xStart = (currentPoint.X == roi.Left) ? 0 : -1;
							var xEnd = (currentPoint.X == roi.Right - 1) ? 0 : 1;
							for(int y = yStart; y <= yEnd; y++)
							{
								var currentY = currentPoint.Y + y;
								var index = currentY * stride;
								var index2 = currentY * width;

								for(int x = xStart; x <= xEnd; x++)
								{
									var currentX = currentPoint.X + x;
									var data = ptrSrcBase[index + currentX];
									if(data == 0)
									{
										var idx = index2 + currentX;
										var key = ptrIdxBase[idx];
										// The label is written before the push, so no pixel is
										// pushed twice; the start pixel gets its label when its
										// own neighbourhood is scanned.
										if(key == -1)
										{
											ptrIdxBase[idx] = label;
											var newPoint = new Point(currentX, currentY);
											stackSearch.Push(newPoint);
											if(newPoint.X < minX) minX = newPoint.X;
											if(newPoint.Y < minY) minY = newPoint.Y;
											if(newPoint.X > maxX) maxX = newPoint.X;
											if(newPoint.Y > maxY) maxY = newPoint.Y;
										}
									}
								}
							}
						}
						var boundingBox = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
						// Rejected components keep their labels, but their flag stays false, so
						// they are skipped when painting.
						if(!ComponentIsTooSmall(boundingBox))
							anyComponentFound = validLabelsFlag[label] = true;
					}
				}
				ptrLineSrc += stride;
				ptrLineIdx += width;
			}
			// the source buffer is reset to background, if the task is inverted
			if(Inverted) ImageTask.FillImageData((IntPtr)((byte*)sourceImagePointer + roi.Top * stride + roi.Left), 255, stride, roi.Height, roi.Width);
			// With Inverted set, the kept components are painted into the source, whose ROI has
			// just been cleared to 255; otherwise they are painted into the target.
			if(anyComponentFound)
			{
				byte* ptrLineDst2 = (byte*)(Inverted ? sourceImagePointer : targetImagePointer);
				int* ptrLineLabel2 = (int*)LabelImage32bpp;
				ptrLineDst2 += roi.Top * stride;
				ptrLineLabel2 += roi.Top * width;
				// Partitioner.Create splits the ROI rows into ranges with exclusive upper bounds;
				// each range writes only its own rows, so the parallel bodies never touch the same
				// bytes.
				Parallel.ForEach(Partitioner.Create(roi.Top, roi.Bottom), (range, state) =>
				{
					for(int i = range.Item1; i < range.Item2; i++)
					{
						var dump = ptrLineDst2 + (i - roi.Top) * stride;
						var dumpLabel = ptrLineLabel2 + (i - roi.Top) * width;
						for(int j = roi.Left; j < roi.Right; j++)
						{
							// Label -1 marks unlabelled pixels and is excluded before the flag
							// array is indexed.
							if(dumpLabel[j] >= 0 && validLabelsFlag[dumpLabel[j]]) dump[j] = 0;
						}
					}
				});
			}
			ImageTask.WriteDebugImageAction?.Invoke("ccl32_target2", targetImagePointer, stride, width, height);
			var taskFill = new BinaryFill(Seed) { Roi = roi };
			IntPtr fromPointer = Inverted ? targetImagePointer : sourceImagePointer;
			IntPtr toPointer = Inverted ? sourceImagePointer : targetImagePointer;
			// The fill's output buffer is cleared to 255 in the ROI before BinaryFill, limited to
			// the same ROI, writes into it.
			ImageTask.FillImageData((IntPtr)((byte*)fromPointer + roi.Top * stride + roi.Left), 255, stride, roi.Height, roi.Width);
			taskFill.Execute(toPointer, fromPointer, stride, width, height);

			ImageTask.WriteDebugImageAction?.Invoke("ccl32_filled", fromPointer, stride, width, height);
			// In inverted mode the fill result already sits in the target, so no inversion
			// follows.
			if(Inverted) return;
			var binInv = new BinaryInvert() { Roi = roi };
			binInv.Execute(fromPointer, toPointer, stride, width, height);
		}
		private bool ComponentIsTooSmall(Rectangle boundingBox)
		{
			if(IsExclusionCriterionWidthOrHeight)
				return boundingBox.Width < MinimumSize || boundingBox.Height < MinimumSize;
			return boundingBox.Width < MinimumSize && boundingBox.Height < MinimumSize;
		}
	}
}
