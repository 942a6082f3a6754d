/*
 * Maps listed gray values to colors in a 32-bit target, with optional subsampling of the source.
 * Each source pixel is compared against GrayValuesToCheck, and the first match writes the color at
 * the same index through AssignOperator. Unmatched pixels leave the target unchanged.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using System.Collections.Generic;
  using System.Drawing;

  public class GrayToColor : ImageTranslateTask
  {
    public List<byte> GrayValuesToCheck { get; set; }

    public List<Color> ColorsToSet { get; set; }
    
    public int SubsamplingHorizontal { get; set; } = 1;

    public int SubsamplingVertical { get; set; } = 1;

    public IAssignOperator<uint> AssignOperator { get; set; } = new AssignEqualsUint();

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      this.CheckTargetImageSize(width, height);

      // The target row length is counted in uint pixels, so it equals the target width.
      int strideDst = this.TargetImageSize.Width;
      byte* ptrSrc;
      uint* ptrDst;
      this.GetStartPointersGrayscaleToColor(sourceImagePointer, targetImagePointer, stride, strideDst, out ptrSrc, out ptrDst);
      byte* ptrSrc0;
      uint* ptrDst0;
      IAssignOperator<uint> assignOperator = this.AssignOperator;
      List<byte> grayValuesToCheck = this.GrayValuesToCheck;
      // ColorsToSet must line up index by index with GrayValuesToCheck and be at least as long.
      uint[] colorList = ImageTask.UintsFromColorList(this.ColorsToSet);
      int numberOfLinesToProcess = this.NumberOfLinesToProcess;
      int numberOfPixelToProcessPerLine = this.NumberOfPixelToProcessPerLine;

      for (int lines = 0; lines < numberOfLinesToProcess; lines++)
      {
        ptrSrc0 = ptrSrc;
        ptrDst0 = ptrDst;
        for (int i = 0; i < numberOfPixelToProcessPerLine; i++)
        {
          for (int ii = 0, iiMax = grayValuesToCheck.Count; ii < iiMax; ii++)
          {
            if (grayValuesToCheck[ii] == *ptrSrc0)
            {
              // AssignOperator decides how the color is written; the default is AssignEqualsUint.
              assignOperator.Assign(colorList[ii], ptrDst0);

              break;
            }
          }

          // The source advances SubsamplingHorizontal pixels per target pixel. With 2, every other
          // source pixel is read, while the target stays dense.
          ptrSrc0 += this.SubsamplingHorizontal;
          ++ptrDst0;
        }
        // The source skips SubsamplingVertical rows for each target row.
        ptrSrc += stride * this.SubsamplingVertical;
        ptrDst += strideDst;
      }
    }
  }
}
