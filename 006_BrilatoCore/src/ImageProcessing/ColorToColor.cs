/*
 * Recolours 32-bit pixels by testing each source pixel against ColorsToCheck in order. At the
 * first match it writes the ColorsToSet entry at the same index to the target through
 * AssignOperator. Unmatched pixels leave the target pixel as it was, and by default matching
 * ignores alpha.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
  public class ColorToColor : ImageTranslateTask
  {
    /// <summary>
    /// Replace an array of known values with the elements in the targetValues buffer. 
    /// </summary>
    public List<Color> ColorsToCheck { get; set; }
    public List<Color> ColorsToSet { get; set; }

    public IAssignOperator<uint> AssignOperator { get; set; } = new AssignEqualsUint();
    public ICompareOperator<Color, Color> CompareOperator { get; set; } = new CompareEqualsColorWithoutAlpha();

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      CheckTargetImageSize(width, height);
      ExecutionInfo executionInfo = GetExecutionInfo(width, height);
      int strideSrc = width;
      // A target width of zero or less falls back to the source width as the target row step.
      int strideDst = TargetImageSize.Width > 0 ? TargetImageSize.Width : width;

      GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, strideSrc, strideDst,
        out uint* ptrSrc, out uint* ptrDst);
      
      IAssignOperator<uint> assignOperator = AssignOperator;
      ICompareOperator<Color, Color> compareOperator = CompareOperator;
      List<Color> colorsToCheck = ColorsToCheck;
      // ColorsToSet needs at least as many entries as ColorsToCheck, because index i of the check
      // list reads index i here.
      uint[] colorsToSet = ImageTask.UintsFromColorList(ColorsToSet);
     
      int linesToProcess = NumberOfLinesToProcess;
      int pixelToProcess = NumberOfPixelToProcessPerLine;
      for (int y = 0; y < linesToProcess; y++)
      {
        uint* ptrSrcPixel = ptrSrc;
        uint* ptrDstPixel = ptrDst;

        for (int x = 0; x < pixelToProcess; x++)
        {
          for (int i = 0, idx = colorsToCheck.Count; i < idx; i++)
          {
            if (!compareOperator.Compare(colorsToCheck[i], Color.FromArgb((int)*ptrSrcPixel))) continue;

            assignOperator.Assign(colorsToSet[i], ptrDstPixel);

            // Stopping here gives earlier entries precedence when several match one pixel.
            break;
          }

          ptrSrcPixel++;
          ptrDstPixel++;
        }

        ptrSrc += strideSrc;
        ptrDst += strideDst;
      }
    }
  }
}
