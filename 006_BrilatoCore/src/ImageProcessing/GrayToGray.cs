/*
 * Replaces listed gray values in an 8-bit target inside the Roi. Each source pixel is checked
 * against GrayValuesToCheck, and the first match writes the value at the same index of
 * GrayValuesToSet through AssignOperator. With CheckTargetPixelForBackground, only target pixels
 * that are currently 255 can change.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using System.Collections.Generic;

  public class GrayToGray : ImageTask
  {
    public IAssignOperator<byte> AssignOperator { get; set; } = new AssignEqualsByte();

    public bool CheckTargetPixelForBackground { get; set; }

    public List<byte> GrayValuesToCheck { get; set; }

    public List<byte> GrayValuesToSet { get; set; }

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      ImageTask.ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
      System.Drawing.Rectangle roi = executionInfo.Roi;
      byte* ptrSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
      // Source and target use the same stride and Roi offset, so both must have the same size and
      // layout.
      byte* ptrDst = executionInfo.GetStartPointer((byte*)targetImagePointer, stride);
      byte* ptrSrc0, ptrDst0;
      IAssignOperator<byte> assignOperator = this.AssignOperator;
      List<byte> grayValuesToCheck = this.GrayValuesToCheck;
      // GrayValuesToSet must be at least as long as GrayValuesToCheck; unmatched source values
      // leave the target pixel as it is.
      List<byte> grayValuesToSet = this.GrayValuesToSet;

      // The two loops differ only in the 255 test, which protects target pixels already set to
      // another value.
      if (this.CheckTargetPixelForBackground)
      {
        for (int y = roi.Top; y < roi.Bottom; y++)
        {
          ptrSrc0 = ptrSrc;
          ptrDst0 = ptrDst;
          for (int x = roi.Left; x < roi.Right; x++)
          {
            if (*ptrDst0 == 255) // white == background color?
            {
              for (int xx = 0, xxMax = grayValuesToCheck.Count; xx < xxMax; xx++)
              {
                if (grayValuesToCheck[xx] == *ptrSrc0)
                {
                  assignOperator.Assign(grayValuesToSet[xx], ptrDst0);

                  break;
                }
              }
            }

            ++ptrSrc0;
            ++ptrDst0;
          }
          ptrSrc += stride;
          ptrDst += stride;
        }
      }
      else
      {
        for (int y = roi.Top; y < roi.Bottom; y++)
        {
          ptrSrc0 = ptrSrc;
          ptrDst0 = ptrDst;
          for (int x = roi.Left; x < roi.Right; x++)
          {
            for (int xx = 0, xxMax = grayValuesToCheck.Count; xx < xxMax; xx++)
            {
              if (grayValuesToCheck[xx] == *ptrSrc0)
              {
                assignOperator.Assign(grayValuesToSet[xx], ptrDst0);

                break;
              }
            }

            ++ptrSrc0;
            ++ptrDst0;
          }
          ptrSrc += stride;
          ptrDst += stride;
        }
      }
    }
  }
}
