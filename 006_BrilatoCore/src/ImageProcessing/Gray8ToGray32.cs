/*
 * Expands an 8-bit grayscale Roi into 32-bit opaque gray pixels. Rows are processed in parallel,
 * and each row works out its own pointers from y.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using System.Threading.Tasks;

  public class Gray8ToGray32 : ImageTask
  {
    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      ImageTask.ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
      System.Drawing.Rectangle roi = executionInfo.Roi;

      byte* ptrLineStartSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
      // The target is 32-bit, so its start offset is computed in pixels with a row length of width.
      uint* ptrLineStartDst = (uint*)targetImagePointer + (roi.Top * width) + roi.Left;

      // The rows are independent because each iteration derives its pointers from y alone and
      // writes only its own row.
      Parallel.For(roi.Top, roi.Bottom, y =>
      {
        byte* ptrSrc = ptrLineStartSrc + (y - roi.Top) * stride;
        uint* ptrDst = ptrLineStartDst + (y - roi.Top) * width;
        for (int x = roi.Left; x < roi.Right; x++)
        {
          *ptrDst = (uint)((*ptrSrc) | ((*ptrSrc) << 8) | ((*ptrSrc) << 16) | 0xFF000000);
          ++ptrSrc;
          ++ptrDst;
        }
      });
    }
  }
}
