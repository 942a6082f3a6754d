using System;
using System.Collections.Generic;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// Switches between expanding/shrinking and filling holes depending on the paramrters ExpansionSize (and FillingHoleSize)
    /// Parameters: Note that this class does not expect the task kernel to be odd
    /// FillingHoleSize > 0, ExpansionSize > 0: filling of holes including dilation
    /// FillingHoleSize > 0, ExpansionSize = 0: filling of holes
    /// FillingHoleSize > 0, ExpansionSize < 0: filling of holes including erosion
    /// FillingHoleSize <= 0, ExpansionSize > 0: dilation
    /// FillingHoleSize <= 0, ExpansionSize < 0: erosion
    /// </summary>
    public class BinaryCombinedExpandOrShrinkAndFillingHolesTask : BinaryImageTask
    {
        // initialize
        private BinaryClosing closingTask = new ();
        private BinaryDilate dilationTask = new ();
        private BinaryErode erosionTask = new ();

        /// <summary>
        /// This maps only black source pixels to black in a target that was just filled white,
        /// which copies the binary result from a scratch buffer into the real target.
        /// </summary>
        private GrayToGray grayToGrayTask = new ()
        {
            CheckTargetPixelForBackground = true, // this is a binary image, so there should only be black pixels in the target for source black pixel.
            GrayValuesToCheck = new List<byte> { 0 },
            GrayValuesToSet = new List<byte> { 0 }
        };

        public int ExpansionSize
        {
            get
            {
                return dilationTask.KernelSize;
            }
            set
            {
                dilationTask.KernelSize = value;
                erosionTask.KernelSize = value;
            }
        }

        /// <summary>
        /// Values smaller then 2 have no effect
        /// </summary>
        public int FillingHoleSize { get; set; }

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            // Zero turns a step off. A negative ExpansionSize means erosion, and its absolute
            // value is used as the kernel size.
            const int parameterNotSet = 0;

            var hasFillingHoleParameter = FillingHoleSize > parameterNotSet;
            var hasExpansionParameter = ExpansionSize != parameterNotSet;

            // shortcut: nothing to do
            if (!hasExpansionParameter && !hasFillingHoleParameter)
            {
                return;
            }
                      

            // initialize            
            var doDilate = hasExpansionParameter && ExpansionSize > parameterNotSet;
            var doErode = hasExpansionParameter && ExpansionSize < parameterNotSet;
            var doClosing = hasFillingHoleParameter;

            // All three kernels are rebuilt on every call, even for steps that will not run.
            closingTask.SetNewKernel(FillingHoleSize);
            dilationTask.SetNewKernel(Math.Abs(ExpansionSize));
            erosionTask.SetNewKernel(Math.Abs(ExpansionSize));

            // Switch inner meaning depending on the use case: closing includes transforming sourceImage to targetImage always, dilate and erode should work on 
            // the target image only. Dilate/erode only uses the Source parameter as target to keep the code here readable.

            var source = sourceImagePointer;
            // Dilate/erode alone must not change the caller's target until the end, so target
            // initially points at the source.
            var target = sourceImagePointer;            // set below if needed
            var untouchedTarget = targetImagePointer;   // needed to revert pointers in the end (the target pointer is also changed in sourc if needed)

            // debug stuff
            const string drivingTaskName = nameof(BinaryCombinedExpandOrShrinkAndFillingHolesTask);
            WriteDebugImageAction?.Invoke(drivingTaskName + "_source_initial", sourceImagePointer, stride, width, height);
            WriteDebugImageAction?.Invoke(drivingTaskName + "_target_initial", targetImagePointer, stride, width, height);

            // get processing time
            var totalProcessingTime = 0.0;

            if (hasFillingHoleParameter)
            {
                target = targetImagePointer;
                totalProcessingTime += closingTask.Run(source, target, stride, width, height).ProcessingTime.TotalMilliseconds;  // result is always in target                
                WriteDebugImageAction?.Invoke($"{drivingTaskName}_target_afterClosing", targetImagePointer, stride, width, height);

                if (doDilate)
                {
                    // After closing, the result is in the target. Swapping makes it the input and
                    // writes the dilation back into the source buffer.
                    SwapPointers(ref source, ref target);
                    totalProcessingTime += dilationTask.Run(source, target, stride, width, height).ProcessingTime.TotalMilliseconds;   // result is in source
                    WriteDebugImageAction?.Invoke($"{drivingTaskName}_source_afterDilation", sourceImagePointer, stride, width, height);
                }
                else if (doErode)
                {
                    SwapPointers(ref source, ref target);
                    totalProcessingTime += erosionTask.Run(source, target, stride, width, height).ProcessingTime.TotalMilliseconds;     // result is in source
                    WriteDebugImageAction?.Invoke($"{drivingTaskName}_source_afterErosion", sourceImagePointer, stride, width, height);
                }
            }
            else
            {
                if (doDilate)
                {
                    target = targetImagePointer;
                    totalProcessingTime += dilationTask.Run(source, target, stride, width, height).ProcessingTime.TotalMilliseconds;   // result is in target
                    WriteDebugImageAction?.Invoke($"{drivingTaskName}_target_afterDilation", targetImagePointer, stride, width, height);
                }
                else if (doErode)
                {
                    target = targetImagePointer;
                    totalProcessingTime += erosionTask.Run(source, target, stride, width, height).ProcessingTime.TotalMilliseconds;     // result is in target
                    WriteDebugImageAction?.Invoke($"{drivingTaskName}_target_afterErosion", targetImagePointer, stride, width, height);
                }
            }

            // When the final result is not in the caller's target buffer, the target is cleared to
            // white and the black pixels are copied over.
            if (target != untouchedTarget) // Dilate/erode suffix: if erode is done source != target address
            {
                // elements need to be set back to false white
                FillImageData(targetImagePointer, 255, stride * height);
                grayToGrayTask.Run(target, untouchedTarget, stride, width, height);
            }
        }
    }
}
