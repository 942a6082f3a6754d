/*
 * Shrinks an image by DivX horizontally and DivY vertically. For each block it copies the top-left
 * source pixel of the Roi into a tightly packed output. Grayscale rows go to a padded byte stride,
 * and color rows go to wOut uint pixels with alpha forced to opaque.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;

  public class DownScale : ImageTask
  {
    public int DivX { get; set; } = 2;

    public int DivY { get; set; } = 2;

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      bool grayscale = stride - width < 4; // Padding

      ImageTask.ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
      System.Drawing.Rectangle roi = executionInfo.Roi;
      int divX = this.DivX;
      int divY = this.DivY;
      // The output width rounds up, so a partial block still gets a pixel. For example, width 5
      // with DivX 2 gives 3.
      int wOut = (int)Math.Ceiling((double)width / (double)divX);
      // Grayscale target rows use the padded gray stride for the output width; color rows are
      // counted in uint pixels.
      int stride0 = grayscale ? ImageTask.GetStrideGrayFromWidth(wOut) : wOut;
      int hOut = (int)Math.Ceiling((double)height / (double)divY);

      if (grayscale)
      {
        byte* ptrSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
        byte* ptrDst = (byte*)targetImagePointer;
        byte* ptrSrc0, ptrDst0;

        // This is nearest-neighbor sampling: no averaging, and the other pixels of each block are
        // skipped.
        for (int y = roi.Top; y < roi.Bottom; y += divY)
        {
          ptrSrc0 = ptrSrc;
          ptrDst0 = ptrDst;
          for (int x = roi.Left; x < roi.Right; x += divX)
          {
            *ptrDst0 = *ptrSrc0;
            ptrSrc0 += divX;
            ++ptrDst0;
          }
          // Skips DivY whole source rows; the target moves on by one output row.
          ptrSrc += stride * divY;
          ptrDst += stride0;

        }
      }
      else
      {
        uint* ptrSrc = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);
        uint* ptrDst = (uint*)targetImagePointer;
        uint* ptrSrc0, ptrDst0;

        for (int y = roi.Top; y < roi.Bottom; y += divY)
        {
          ptrSrc0 = ptrSrc;
          ptrDst0 = ptrDst;
          for (int x = roi.Left; x < roi.Right; x += divX)
          {
            *ptrDst0 = 0xFF000000 | *ptrSrc0; // Alpha 100%
            ptrSrc0 += divX;
            ++ptrDst0;
          }
          ptrSrc += width * divY;
          ptrDst += wOut;
        }
      }
    }
  }
}
