/*
 * Thins a one-byte-per-pixel binary image in place, where 0 is foreground and 255 background.
 * Execute copies the source into the target. For each of eight structuring elements it then scans
 * every foreground source pixel, refills the shared kernel for it, and sets that target pixel to
 * 255 when ThinningWithStructuringElements reports a match. After each element the target is
 * copied back into the source, so the next element sees the pixels already removed. Passes over
 * all eight elements repeat until a pass counts as many unmatched foreground checks as the pass
 * before it.
 */
using System;
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
    /// <summary>
    /// This class implements the thin operation and works with structuring elements.
    /// </summary>
    public class BinaryThinningWithStructuringElements : BinaryImageTask
    {
        /// <summary>
        /// True because Execute copies the thinned target back over the source after every
        /// structuring element.
        /// </summary>
        public override bool ChangesSourceImage { get { return true; } }

        /// <summary>
        /// 1.Execute 2.Get first structuring element 3.Check 1.Pixel 4.Get next pixel 5.Repeat 3.-4.
        ///  until last pixel is reached. 6.Get next structuring element 7.Repeat 3.-6. until no
        ///  pixel changes anymore.
        /// </summary>
        public override unsafe void Execute(IntPtr sourceImagePointer,
            IntPtr targetImagePointer,
            int stride,
            int width,
            int height)
        {
            // The counters start at different values so the loop runs at least once; each pass
            // moves the last count into changedPixel and then counts again from zero.
            int changedPixel = int.MaxValue;
            int changedPixelCheck = changedPixel - 1;
            byte* bwSrc = (byte*)sourceImagePointer;
            byte* bwDest = (byte*)targetImagePointer;
            byte* bwSrcRowPtr;
            byte* bwDestRowPtr;
            byte* bwSrcPixPtr;
            byte* bwDestPixPtr;
            int w;
            int h;

            //First step: Copy source to target.
            ImageTask.CopyImageData(sourceImagePointer, targetImagePointer, stride * height);

            //Repeat process until no changes are discovered.
            while (changedPixel != changedPixelCheck)
            {
                changedPixel = changedPixelCheck;
                changedPixelCheck = 0;
                for (int seNumber = 0; seNumber < structuringElements.Length; seNumber++)
                {
                    bwSrcRowPtr = bwSrc;
                    bwDestRowPtr = bwDest;
                    for (h = 0; h < height; h++)
                    {
                        for (w = 0; w < width; w++)
                        {
                            bwSrcPixPtr = bwSrcRowPtr + w;
                            bwDestPixPtr = bwDestRowPtr + w;
                            if (*bwSrcPixPtr == 0) // should be foreground color
                            {
                                kernel.FillBackgroundOnBoundary((IntPtr)bwSrcPixPtr, 1, w, h, stride, width,
                                    height);
                                if (ThinningWithStructuringElements(kernel, seNumber))
                                {
                                    *bwDestPixPtr = 255;
                                }
                                else
                                {
                                    // Counts a foreground pixel this element kept; the sum over
                                    // all eight elements is the value compared with the previous
                                    // pass.
                                    changedPixelCheck++;
                                }
                            }
                       }
                        bwSrcRowPtr += stride;
                        bwDestRowPtr += stride;
                    }

                    //Copy target to source before the next structuringElement is used
                    //for thinning.
                    ImageTask.CopyImageData(targetImagePointer, sourceImagePointer,
                        stride * height);
                }
            }
        }

        /// <summary>
        /// Compares the nine entries in row order and returns false at the first entry that is not
        /// 2 and differs from the kernel. For example, element 0 matches only when the top row is
        /// 255 and the centre and bottom row are 0; the middle-left and middle-right entries are
        /// ignored.
        /// </summary>
        protected bool ThinningWithStructuringElements(Kernel kernel, int kernelIndex)
        {
            byte[] refData = kernel.GetData();
            int[] data = structuringElements[kernelIndex];

            for (int i = 0; i < 9; i++)
            {
                if ((data[i] != 2) && data[i] != refData[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Eight 3x3 masks in row order: 0 must be foreground, 0xFF must be background, and 2
        /// matches either. Their background side moves around the pixel from top through top-right,
        /// right, bottom-right, bottom, bottom-left and left to top-left.
        /// </summary>
        private int[][] structuringElements =
        {
            new int[] {0xFF, 0xFF, 0xFF,
                       2, 0, 2,
                       0, 0, 0},
            new int[] {2, 0xFF, 0xFF,
                       0, 0, 0xFF,
                       0, 0, 2},
            new int[] {0, 2, 0xFF,
                       0, 0, 0xFF,
                       0, 2, 0xFF},
            new int[] {0, 0, 2,
                       0, 0, 0xFF,
                       2, 0xFF, 0xFF},
            new int[] {0, 0, 0,
                       2, 0, 2,
                       0xFF, 0xFF, 0xFF},
            new int[] {2, 0, 0,
                       0xFF, 0, 0,
                       0xFF, 0xFF, 2},
            new int[] {0xFF, 2, 0,
                       0xFF, 0, 0,
                       0xFF, 2, 0},
            new int[] {0xFF, 0xFF, 2,
                       0xFF, 0, 0,
                       2, 0, 0}
      };


        private Kernel kernel = new Kernel(3);
    }
}
