/*
 * Runs a native flood fill from Seed into an 8-bit target image. The target is first cleared to
 * white. When a Roi is set, everything outside the Roi is painted 0 before the fill and 255 after
 * it, so the area outside the Roi ends up white whatever the fill wrote there.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using System.Drawing;

  public class FloodFillOptimized : ImageTask
  {
    /// <summary>
    /// One native instance is kept per task and reused on every Execute.
    /// </summary>
    private ImagingCore.FloodFill floodFillNative = new ImagingCore.FloodFill();

    public FloodFillOptimized()
    {
    }

    public FloodFillOptimized(Point seed, byte threshold)
    {
      this.Seed = seed;
      this.Threshold = threshold;
    }

    public byte Threshold { get; set; }

    public Point Seed { get; set; }

    public bool HandleTransparencyAsBackground { get; set; }

    public IntPtr FloodBoundsBufferPointer { get; set; }

    public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      // A single translator is used for both passes, so the outer rectangles painted before and
      // after the fill are the same.
      RectanglesToGray rectangleToGrayTranslator = new RectanglesToGray();

      Point seed = this.Seed;

      bool isSourceGrayscale = stride - width < 4;
      // The target is always 8-bit gray with a padded stride, even when the source is color.
      int strideDst = ImageTask.GetStrideGrayFromWidth(width);

      ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
      System.Drawing.Rectangle roi = executionInfo.Roi;
      // The outer-rectangle passes run only when the Roi is smaller than the whole image.
      bool isRoi = !executionInfo.IsEntireImageRoi(width, height);

      // white background 
      ImageTask.FillImageData(targetImagePointer, 255, (long)(strideDst * height));
      if (isRoi)
      {
        rectangleToGrayTranslator.Roi = roi;
        rectangleToGrayTranslator.SetRectangles(executionInfo.OuterRoiRectangles(width, height));
        rectangleToGrayTranslator.ColorToSet = 0;
        rectangleToGrayTranslator.Run(targetImagePointer, IntPtr.Zero, strideDst, width, height);
      }

      this.floodFillNative.Process(sourceImagePointer, stride, new Size(width, height), isSourceGrayscale,
        this.FloodBoundsBufferPointer,
        seed,
        (int)this.Threshold,
        this.HandleTransparencyAsBackground,
        0, // TransparencyAlphPixel, 
        255, // AlphaOutPixel, 
        targetImagePointer,
        strideDst);
      if (isRoi)
      {
        rectangleToGrayTranslator.ColorToSet = 255;
        rectangleToGrayTranslator.Run(targetImagePointer, IntPtr.Zero, strideDst, width, height);
      }
    }
  }
}
