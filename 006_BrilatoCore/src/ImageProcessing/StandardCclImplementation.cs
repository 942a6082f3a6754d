/*
 * Labels connected groups of zero-valued source pixels into a 32-bit label buffer and returns how
 * many groups it found. The target must hold -1 for every pixel that may be labeled. Each
 * unlabeled zero pixel met in raster order opens a new label, and a stack-driven flood fill
 * spreads that label to neighbours the kernel reports as 0. Label rows are width ints long, which
 * strideApplied reports back, while source rows step by stride.
 */
namespace Brilato.Core.ImageProcessing
{
    using System;
    using System.Collections;
    using System.Drawing;

    public class StandardCclImplementation : IConnectedComponentLabeling
    {
        protected Kernel Kernel { get; set; } = new Kernel(3);

        public unsafe int Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height, ref int strideApplied)
        {
            var pointStack = new Stack();
            var count = 0;
            strideApplied = width;
            byte* source = (byte*)sourceImagePointer;
            int* target = (int*)targetImagePointer;
            byte* row_source = source;
            int* row_target = target;

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    byte* sourcePixel = &row_source[x];
                    int* label = &row_target[x];
                    
                    // Only -1 entries count as unlabeled, so pixels preset to another value are
                    // never visited. Labels run from 1 to the returned count.
                    if (*sourcePixel == 0 && *label == -1)
                    {
                        *label = ++count;

                        pointStack.Push(new Point(x, y));
                        while (pointStack.Count > 0)
                        {
                            var point = (Point)pointStack.Pop();

                            var sourceOffset = point.Y * stride + point.X;
                            var targetIndex = point.Y * width + point.X;

                            // The 3×3 neighbourhood around the popped point is loaded into the
                            // kernel through a pointer to that source pixel.
                            Kernel.FillBackgroundOnBoundary(new IntPtr(source + sourceOffset), 1, point.X, point.Y, stride, width, height);

                            var neighbours = Kernel.GetData();
                            for (int li = 0; li < neighbours.Length; li++)
                            {
                                if (neighbours[li] == 0)
                                {
                                    // Kernel index li maps row-major to offsets: li 0 is (-1,-1),
                                    // li 4 is the point itself and li 8 is (+1,+1). The point is
                                    // already labeled, so index 4 never pushes.
                                    var dx = li % 3 - 1;
                                    var dy = (li / 3) - 1;

                                    var idx = targetIndex + dy * width + dx;
                                    // A neighbour is labeled when it is pushed, not when it is
                                    // popped, so each pixel enters the stack only once.
                                    if (target[idx] == -1)
                                    {
                                        target[idx] = count;
                                        pointStack.Push(new Point(point.X + dx, point.Y + dy));
                                    }
                                }
                            }
                        }
                    }
                }

                row_source += stride;
                row_target += width;
            }
            return count;
        }
    }
}
