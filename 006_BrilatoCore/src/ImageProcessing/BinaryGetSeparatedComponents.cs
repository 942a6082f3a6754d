/*
 * Keeps the foreground (0) components of a binary image whose bounding box passes a size test,
 * then fills over the kept components from Seed, or from every border background pixel, and writes
 * the result back to the target. Execute traces each component through its 3×3 neighbourhood and
 * uses the target as its visited map. It erases components that ComponentIsTooSmall rejects. The
 * fill task then writes into the temporary buffer, and BinaryInvert carries that buffer back into
 * the target. Execute1 follows the same flow but marks the current component in the temporary
 * buffer instead of keeping an address stack.
 */
using System;
using System.Collections;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
	public class BinaryGetSeparatedComponents: BinaryImageTask
	{
		/// <summary>
		/// Creates a task that separates the components, using the given temporary buffer as target of the fill.
		/// </summary>
		public BinaryGetSeparatedComponents(IntPtr temporaryBuffer)
		{
			// MinimumExtent defaults to 50 pixels for the bounding-box width and height test.
			MinimumExtent = 50;
			temporaryImagePointer = temporaryBuffer;
		}
		public int MinimumExtent { get; set; }
		/// <summary>
		/// When true, a component is dropped only if both width and height are below MinimumExtent;
		/// when false, it is dropped if either is.
		/// </summary>
		public bool IsSizeEvaluationAnd { get; set; }
		/// <summary>
		/// Returns or sets the seed pixel where the fills origins.
		/// Note: It must fit in the given width and height in the <see cref="Execute"/> method.
		/// </summary>
		public Point Seed { get; set; }
		/// <summary>
		/// Returns or sets a value that indicates if all boundary pixels are checked, so that there is no seed required.
		/// </summary>
		public bool CheckAllBoundaryPixel { get; set; }
		/// <summary>
		/// Returns if this task needs to write imageData to the source image pointer.
		/// </summary>
		public override bool ChangesSourceImage => CheckAllBoundaryPixel;
		/// <summary>
		/// Receives the fill output before BinaryInvert writes it back to the target; it must hold
		/// stride*height bytes, since it is cleared with that length.
		/// </summary>
		private readonly IntPtr temporaryImagePointer;
		/// <summary>
		/// The same kernel instance is refilled for every popped pixel, so one task object must not
		/// run its Execute methods concurrently.
		/// </summary>
		readonly Kernel kernel = new Kernel(3);
		/// <summary>
		/// Fills the components that are big enough to the target image.
		/// </summary>
		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			// stackSearch holds pixels still to expand; stackElement records the target address of
			// every pixel marked in the current component so that the component can be erased
			// again.
			Stack stackSearch = new Stack();
			Stack stackElement = new Stack();
			int label = 0;
			long BufferSize = stride * (long)height;
			// The target starts as all background (255) and doubles as the visited map: a pixel at
			// 0 has already been taken into a component.
			ImageTask.FillImageData(targetImagePointer, 255, BufferSize);
			unsafe
			{
				byte* ptrLineSrc = (byte*)sourceImagePointer;
				byte* ptrLineDst = (byte*)targetImagePointer;
				byte* lineSrc = ptrLineSrc, lineDst = ptrLineDst;
				for(int i = 0; i < height; i++)
				{
					for(int j = 0; j < width; j++)
					{
						var ptrSrc = lineSrc + j;
						var ptrDst = lineDst + j;
						// A new component starts at a source foreground pixel that is not yet
						// marked in the target.
						if(*ptrSrc == 0 && *ptrDst == 255)
						{
							int minY = i, minX = j, maxY = i, maxX = j;
							label++;
							stackElement.Clear();
							stackSearch.Push(new Point(j, i));
							while(stackSearch.Count > 0)
							{
								var currentPoint = (Point)stackSearch.Pop();
								var index = currentPoint.Y * stride + currentPoint.X;
								// Loads the source neighbourhood of the popped pixel into the
								// kernel; a kernel value of 0 is treated as a foreground
								// neighbour.
								kernel.FillBackgroundOnBoundary((IntPtr)(ptrLineSrc + index), 1, currentPoint.X, currentPoint.Y, stride, width, height);
								var kernelData = kernel.GetData();
								for(int i2 = 0; i2 < kernelData.Length; i2++)
									if(kernelData[i2] == 0)
									{
										// The kernel index maps to offsets row by row: i2 = 0
										// gives (-1,-1), i2 = 4 gives the centre (0,0), and i2 = 5
										// gives (+1,0).
										var currentX = i2 % 3 - 1;
										var currentY = i2 / 3 - 1;
										var newIndex = index + currentY * stride + currentX;
										var ptrTargetData = ptrLineDst + newIndex;
										// Marking the pixel before pushing it stops neighbouring
										// pixels from pushing it again; the start pixel itself is
										// marked here when its centre cell is read.
										if(*ptrTargetData == 255)
										{
											stackElement.Push((IntPtr)ptrTargetData);
											(*ptrTargetData) = 0;
											var newPoint = new Point(currentPoint.X + currentX, currentPoint.Y + currentY);
											stackSearch.Push(newPoint);
											// The bounding box grows with each newly marked pixel.
											if(newPoint.X < minX) minX = newPoint.X;
											if(newPoint.Y < minY) minY = newPoint.Y;
											if(newPoint.X > maxX) maxX = newPoint.X;
											if(newPoint.Y > maxY) maxY = newPoint.Y;
										}
									}
							}
							// maxX + 1 and maxY + 1 make the box exclusive on the right and
							// bottom, so a single pixel at (5,7) gives a 1×1 box.
							var boundingBox = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
							// A rejected component is erased by popping every recorded address and
							// setting that pixel back to 255.
							if(ComponentIsTooSmall(boundingBox))
								while(stackElement.Count > 0) (*(byte*)(IntPtr)stackElement.Pop()) = 255;
						}
					}
					// Both row pointers advance by stride, because source and target share the
					// same row layout.
					lineSrc += stride;
					lineDst += stride;
				}
			}
			ImageTask task;
			// With CheckAllBoundaryPixel set, the outer fill gets the source buffer as its scratch
			// space and writes snapshots into it, which is why ChangesSourceImage follows that
			// flag.
			if(!CheckAllBoundaryPixel) task = new BinaryFill(Seed);
			else task = new BinaryFillOuter(sourceImagePointer);
			BinaryInvert binaryInvert = new BinaryInvert();
			var tempPointer = temporaryImagePointer;
			var targetPointer = targetImagePointer;
			// The temporary buffer is cleared to background before the fill writes into it.
			ImageTask.FillImageData(tempPointer, 255, BufferSize);
			// The kept components serve as the fill's source; the fill result lands in the
			// temporary buffer, and BinaryInvert then writes from there into the target.
			task.Execute(targetPointer, tempPointer, stride, width, height);
			binaryInvert.Execute(tempPointer, targetPointer, stride, width, height);
		}
		/// <summary>
		/// Fills the components that are big enough to the target image.
		/// </summary>
		public void Execute2(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			// Runs the same steps as Execute, on the same buffers and with the same settings.
			Stack stackSearch = new Stack();
			Stack stackElement = new Stack();
			int label = 0;
			long BufferSize = stride * (long)height;
			ImageTask.FillImageData(targetImagePointer, 255, BufferSize);
			unsafe
			{
				byte* ptrLineSrc = (byte*)sourceImagePointer;
				byte* ptrLineDst = (byte*)targetImagePointer;
				byte* lineSrc = ptrLineSrc, lineDst = ptrLineDst;
				for(int i = 0; i < height; i++)
				{
					for(int j = 0; j < width; j++)
					{
						var ptrSrc = lineSrc + j;
						var ptrDst = lineDst + j;
						if(*ptrSrc == 0 && *ptrDst == 255)
						{
							int minY = i, minX = j, maxY = i, maxX = j;
							label++;
							stackElement.Clear();
							stackSearch.Push(new Point(j, i));
							while(stackSearch.Count > 0)
							{
								var currentPoint = (Point)stackSearch.Pop();
								var index = currentPoint.Y * stride + currentPoint.X;
								kernel.FillBackgroundOnBoundary((IntPtr)(ptrLineSrc + index), 1, currentPoint.X, currentPoint.Y, stride, width, height);
								var kernelData = kernel.GetData();
								for(int i2 = 0; i2 < kernelData.Length; i2++)
									if(kernelData[i2] == 0)
									{
										var currentX = i2 % 3 - 1;
										var currentY = i2 / 3 - 1;
										var newIndex = index + currentY * stride + currentX;
										var ptrTargetData = ptrLineDst + newIndex;
										if(*ptrTargetData == 255)
										{
											stackElement.Push((IntPtr)ptrTargetData);
											(*ptrTargetData) = 0;
											var newPoint = new Point(currentPoint.X + currentX, currentPoint.Y + currentY);
											stackSearch.Push(newPoint);
											if(newPoint.X < minX) minX = newPoint.X;
											if(newPoint.Y < minY) minY = newPoint.Y;
											if(newPoint.X > maxX) maxX = newPoint.X;
											if(newPoint.Y > maxY) maxY = newPoint.Y;
										}
									}
							}
							var boundingBox = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
							if(ComponentIsTooSmall(boundingBox))
								while(stackElement.Count > 0) (*(byte*)(IntPtr)stackElement.Pop()) = 255;
						}
					}
					lineSrc += stride;
					lineDst += stride;
				}
			}
			ImageTask task;
			if(!CheckAllBoundaryPixel) task = new BinaryFill(Seed);
			else task = new BinaryFillOuter(sourceImagePointer);
			BinaryInvert binaryInvert = new BinaryInvert();
			var tempPointer = temporaryImagePointer;
			var targetPointer = targetImagePointer;
			ImageTask.FillImageData(tempPointer, 255, BufferSize);
			task.Execute(targetPointer, tempPointer, stride, width, height);
			binaryInvert.Execute(tempPointer, targetPointer, stride, width, height);
		}
		/// <summary>
		/// Fills the components that are big enough to the target image.
		/// </summary>
		public unsafe void Execute1(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			// One stack is enough here, because the temporary buffer records the pixels of the
			// current component in place of an address stack.
			Stack stack = new Stack();
			int label = 0;
			long BufferSize = stride * (long)height;
			ImageTask.FillImageData(targetImagePointer, 255, BufferSize);
			// Both buffers start at 255; the temporary buffer is returned to all 255 after each
			// component, so its zeros always belong to the component being traced.
			ImageTask.FillImageData(temporaryImagePointer, 255, BufferSize);
			byte* ptrLineSrc = (byte*)sourceImagePointer;
			byte* ptrLineDst = (byte*)targetImagePointer;
			byte* tempSrc = (byte*)temporaryImagePointer;
			byte* lineSrc = ptrLineSrc, lineDst = ptrLineDst;
			for(int i = 0; i < height; i++)
			{
				for(int j = 0; j < width; j++)
				{
					var ptrSrc = lineSrc + j;
					var ptrDst = lineDst + j;
					if(*ptrSrc == 0 && *ptrDst == 255)
					{
						int minY = i, minX = j, maxY = i, maxX = j;
						label++;
						stack.Push(new Point(j,i));
						while(stack.Count > 0)
						{
							var currentPoint = (Point)stack.Pop();
							var index = currentPoint.Y * stride + currentPoint.X;
							kernel.FillBackgroundOnBoundary((IntPtr)(ptrLineSrc + index), 1, currentPoint.X, currentPoint.Y, stride, width, height);
							var kernelData = kernel.GetData();
							for(int i2 = 0; i2 < kernelData.Length; i2++)
								if(kernelData[i2] == 0)
								{
									var currentX = i2 % 3 - 1;
									var currentY = i2 / 3 - 1;
									var newIndex = index + currentY * stride + currentX;
									var ptrTargetData = ptrLineDst + newIndex;
									// The same offset addresses the temporary buffer, since it
									// shares the source stride.
									var ptrTempData = tempSrc + newIndex;
									if(*ptrTargetData == 255)
									{
										(*ptrTargetData) = 0;
										(*ptrTempData) = 0;
										var newPoint = new Point(currentPoint.X + currentX, currentPoint.Y + currentY);
										stack.Push(newPoint);
										if(newPoint.X < minX) minX = newPoint.X;
										if(newPoint.Y < minY) minY = newPoint.Y;
										if(newPoint.X > maxX) maxX = newPoint.X;
										if(newPoint.Y > maxY) maxY = newPoint.Y;
									}
								}
						}
						// After tracing, only the bounding box is scanned: each temporary zero is
						// reset to 255 and, for a too-small component, the matching target pixel
						// is reset as well.
						var boundingBox = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
						var isTooSmall = ComponentIsTooSmall(boundingBox);
						var index2 = boundingBox.Top * stride + boundingBox.Left;
						var ptrtarget2 = ptrLineDst + index2;
						var ptrtemp2 = tempSrc + index2;
						for(int i2 = 0; i2 < boundingBox.Height; i2++)
						{
							var ptrTargetData = ptrtarget2;
							var ptrTempData = ptrtemp2;
							for(int j2 = 0; j2 < boundingBox.Width; j2++)
							{
								// Pixels of other components inside the box are left alone,
								// because they are 255 in the temporary buffer.
								if(*ptrTempData == 0)
								{
									if(isTooSmall)(*ptrTargetData) = 255;
									(*ptrTempData) = 255;
								}
								ptrTargetData++;
								ptrTempData++;
							}
							ptrtarget2 += stride;
							ptrtemp2 += stride;
						}
					}
				}
				lineSrc += stride;
				lineDst += stride;
			}
			ImageTask task;
			if(!CheckAllBoundaryPixel) task = new BinaryFill(Seed);
			else task = new BinaryFillOuter(sourceImagePointer);
			BinaryInvert binaryInvert = new BinaryInvert();
			var tempPointer = temporaryImagePointer;
			var targetPointer = targetImagePointer;
			ImageTask.FillImageData(tempPointer, 255, BufferSize);
			task.Execute(targetPointer, tempPointer, stride, width, height);
			binaryInvert.Execute(tempPointer, targetPointer, stride, width, height);
		}
		/// <summary>
		/// Example with MinimumExtent 50 and a 60×20 box: in the either-side mode the component is
		/// too small, because 20 &lt; 50; in the both-sides mode it is kept, because 60 is not
		/// below 50.
		/// </summary>
		private bool ComponentIsTooSmall(Rectangle boundingBox)
		{
			if(IsSizeEvaluationAnd)
				return boundingBox.Width < MinimumExtent && boundingBox.Height < MinimumExtent;
			return boundingBox.Width < MinimumExtent || boundingBox.Height < MinimumExtent;
		}
	}
}
