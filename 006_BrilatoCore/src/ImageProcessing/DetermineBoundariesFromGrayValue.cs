/*
 * Finds the smallest rectangle inside the Roi that holds every pixel whose value is not in
 * BackgroundColorsToIgnore. Each pixel is tested in turn and grows the running min/max bounds. The
 * result goes to Boundary.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using Brilato.Core.ImageProcessing;

  public class DetermineBoundariesFromGrayValue : ImageTask
  {
    public System.Drawing.Rectangle Boundary { get; protected set; }

    public System.Drawing.Color[] BackgroundColorsToIgnore { get; set; }

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      // A gap under 4 bytes between stride and width is taken as grayscale row padding; otherwise
      // rows are 32-bit pixels.
      bool isSourceGrayscale = stride - width < 4; // Padding

      bool foundNotBackgroundPixel = false;
      ImageTask.ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
      System.Drawing.Rectangle roi = executionInfo.Roi;
      // The minimums start at int.MaxValue and the maximums at 0, so the first foreground pixel
      // sets all four.
      int minX = int.MaxValue, minY = int.MaxValue, maxX = 0, maxY = 0;

      if (isSourceGrayscale)
      {
        byte* ptrSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);

        for (int y = roi.Top; y < roi.Bottom; y++)
        {
          byte* ptrSrc0 = ptrSrc;
          for (int x = roi.Left; x < roi.Right; x++)
          {
            if(!this.IsBackgroundPixel(*ptrSrc0))
            {
              foundNotBackgroundPixel = true;
              minX = Math.Min(minX, x);
              minY = Math.Min(minY, y);
              // The maximums are exclusive (x + 1), so FromLTRB gives the right size. A single
              // foreground pixel at (3,5) yields the rectangle (3,5,1,1).
              maxX = Math.Max(maxX, x + 1);
              maxY = Math.Max(maxY, y + 1);
            }
            ++ptrSrc0;
          }
          ptrSrc += stride;
        }
      }
      else
      {
        // Color rows are addressed as uint pixels, so the row length is the width.
        uint* ptrSrc = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);

        for (int y = roi.Top; y < roi.Bottom; y++)
        {
          uint* ptrSrc0 = ptrSrc;
          for (int x = roi.Left; x < roi.Right; x++)
          {
            if(!this.IsBackgroundPixel(*ptrSrc0))
            {
              foundNotBackgroundPixel = true;
              minX = Math.Min(minX, x);
              minY = Math.Min(minY, y);
              maxX = Math.Max(maxX, x + 1);
              maxY = Math.Max(maxY, y + 1);
            }
            ++ptrSrc0;
          }
          ptrSrc += width;
        }
      }

      // When every pixel is background, Boundary stays an empty rectangle at (0,0).
      this.Boundary = new System.Drawing.Rectangle();
      if(foundNotBackgroundPixel)
        this.Boundary = System.Drawing.Rectangle.FromLTRB(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Only the lowest byte of each ARGB value is compared, which is the blue channel. For example,
    /// a color of (255,200,200,200) matches gray value 200. BackgroundColorsToIgnore must be set
    /// before Execute, or the foreach throws.
    /// </summary>
    protected bool IsBackgroundPixel(byte grayValue)
    {
      foreach(System.Drawing.Color backgroundColor in this.BackgroundColorsToIgnore)
      {
        if(grayValue == (byte)backgroundColor.ToArgb())
          return true;
      }
      return false;
    }

    /// <summary>
    /// The full 32-bit ARGB value is compared, alpha included, so a pixel that differs only in
    /// alpha is not background.
    /// </summary>
    protected bool IsBackgroundPixel(uint grayValue)
    {
      foreach(System.Drawing.Color backgroundColor in this.BackgroundColorsToIgnore)
      {
        if ((int)grayValue == backgroundColor.ToArgb())
          return true;
      }
      return false;
    }
  }
}
