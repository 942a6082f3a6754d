namespace Brilato.Core.ImageProcessing
{
    using System;
    using System.Collections;
    using System.Drawing;

    /// <summary>
    /// Flood-fill labeling of pixels whose source value is 0. The target holds one int per pixel
    /// and must be pre-filled with -1 for unlabeled pixels. The method returns the number of
    /// labels.
    /// </summary>
    public class StandardCclImplementation : IConnectedComponentLabeling
    {
        protected Kernel Kernel { get; set; } = new Kernel(3);

        public unsafe int Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height, ref int strideApplied)
        {
            var pointStack = new Stack();
            var count = 0;
            // The target rows are packed at width ints, independent of the source stride.
            strideApplied = width;
            byte* source = (byte*)sourceImagePointer;
            int* target = (int*)targetImagePointer;
            byte* row_source = source;
            int* row_target = target;

            for (var yyy = 0; yyy < height; yyy++)
            {
                for (var xxx = 0; xxx < width; xxx++)
                {
                    byte* pressed = &row_source[xxx];
                    int* labeledpressed = &row_target[xxx];
                    
                    if (*pressed == 0 && *labeledpressed == -1)
                    {
                        *labeledpressed = ++count;

                        // An explicit stack is used instead of recursion, so large blobs cannot
                        // overflow the call stack.
                        pointStack.Push(new Point(xxx, yyy));
                        while (pointStack.Count > 0)
                        {
                            var point = (Point)pointStack.Pop();

                            var xx = point.Y * stride + point.X;
                            var xxr= point.Y * width + point.X;

                            // Boundary handling is delegated to the kernel. Neighbours that would
                            // lie outside the image are presumably reported as background, so idx
                            // stays in range.
                            Kernel.FillBackgroundOnBoundary(new IntPtr(source + xx), 1, point.X, point.Y, stride, width, height);

                            var modes = Kernel.GetData();
                            for (int li = 0; li < modes.Length; li++)
                            {
                                if (modes[li] == 0)
                                {
                                    // The kernel index li in 0 to 8 maps to offsets -1 to 1. For
                                    // example, li 5 gives the neighbour at dx=+1, dy=0. This is
                                    // 8-connectivity.
                                    var newX = li % 3 - 1;
                                    var newY = (li / 3) - 1;

                                    var idx = xxr + newY * width + newX;
                                    // A label is set before the push, so each pixel is pushed at
                                    // most once.
                                    if (target[idx] == -1)
                                    {
                                        target[idx] = count;
                                        pointStack.Push(new Point(point.X + newX, point.Y + newY));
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
