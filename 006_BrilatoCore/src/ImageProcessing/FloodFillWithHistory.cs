/*
 * Adds optional morphological post-processing and a result Region to the optimized flood fill.
 * When post-processing is active, the fill writes into PostProcessingBuffer, and the expand/shrink
 * and hole-filling task then writes the final image into the target. The Region is always built
 * from the target.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;

  public class FloodFillWithHistory : FloodFillOptimized
  {
    public IntPtr PostProcessingBuffer { get; set; }

    public Region ResultRegion { get; protected set; }

    public int LeftMin { get; set; }

    /// <summary>
    /// The default of int.MaxValue leaves the right limit open.
    /// </summary>
    public int RightMax { get; set; } = int.MaxValue;

    public int ExpansionSize
    {
      get
      {
        return this.postProcessingTask.ExpansionSize;
      }
      set
      {
        this.postProcessingTask.ExpansionSize = value;
      }
    }
    public int FillingHoleSize
    {
      get
      {
        return postProcessingTask.FillingHoleSize;
      }
      set
      {
        postProcessingTask.FillingHoleSize = value;
      }
    }

    public bool DoPostProcessing
    {
      get
      {
        // Any nonzero ExpansionSize turns post-processing on, negative values included;
        // FillingHoleSize counts only when positive.
        return ExpansionSize != 0 || FillingHoleSize > 0;
      }
    }

    private BinaryCombinedExpandOrShrinkAndFillingHolesTask postProcessingTask = new BinaryCombinedExpandOrShrinkAndFillingHolesTask();

    public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      bool doPostprocessing = this.DoPostProcessing;
      int strideDst = ImageTask.GetStrideGrayFromWidth(width);
      // When post-processing, PostProcessingBuffer must be set and must hold a gray image of this
      // size; otherwise the fill goes straight into the target.
      IntPtr bufferPointer = doPostprocessing ? this.PostProcessingBuffer : targetImagePointer;

      base.Execute(sourceImagePointer, bufferPointer, stride, width, height);
      // The debug hook is called only when one is registered.
      ImageTask.WriteDebugImageAction?.Invoke("FloodFillWithHistory_floodFillBuffer_filled", bufferPointer, strideDst, width, height);
      if (doPostprocessing)
      {
        this.postProcessingTask.Execute(this.PostProcessingBuffer, targetImagePointer, strideDst, width, height);
        ImageTask.WriteDebugImageAction?.Invoke("FloodFillWithHistory_targetImage_morph", targetImagePointer, strideDst, width, height);
      }

      // ResultRegion is rebuilt on every run from the final target contents, bounded by LeftMin
      // and RightMax.
      this.ResultRegion = new Region(targetImagePointer, strideDst, width, height, 0, this.LeftMin, this.RightMax, true);
    }
  }
}
