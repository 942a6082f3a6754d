/*
 * Marks grid-like corner points in a grayscale image. At each pixel it places four square kernels
 * diagonally around the point and reads their histograms. A point is a corner when all four areas
 * are narrow in range, diagonal pairs have similar peak gray values, and the two diagonals differ
 * clearly. The output pixel is 0 for a match and 255 otherwise. Pixels too close to the border to
 * fit the kernels are not written.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  public class FindSquarePatternCorners : ImageTask
  {
    private int kernelSize = 5;
    private int gap = 1;

    /// <summary>
    /// The list is created with four null slots; Initialize replaces each slot, so the constructor
    /// must run it before Execute.
    /// </summary>
    private List<Kernel> kernels = new List<Kernel>(new Kernel[4]);

    public double PairMinimumSimilarity { get; set; } = 0.9;

    public double MinimumCrossDelta { get; set; } = 25;

    public int MaximumRange { get; set; } = 120;

    public FindSquarePatternCorners()
    {
      this.Initialize(this.kernelSize, this.gap);
    }

    /// <summary>
    /// Only gap goes through Kernel.ToPositiveOddOrMinimum; kernelSize is stored as given. Every
    /// kernel is rebuilt with the new size.
    /// </summary>
    public void Initialize(int kernelSize, int gap)
    {
      this.kernelSize = kernelSize;
      this.gap = Kernel.ToPositiveOddOrMinimum(gap, false);

      for (int i = 0, iMax = this.kernels.Count; i < iMax; i++)
      {
        this.kernels[i] = new Kernel(kernelSize); 
      }

    }

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      bool grayscale = stride - width < 4; // Padding
      ImageTask.ExecutionInfo executionInfo = this.GetExecutionInfo(width, height);
      System.Drawing.Rectangle roi = executionInfo.Roi;
      // With the defaults, kernelSize 5 and gap 1 give kernelGap 0, and so a kernelRadius of 5.
      int kernelGap = gap / 2;
      int adjustGap = kernelGap;
      int kernelRadius = kernelSize + kernelGap;

      // Clamps the scan so that every kernel start offset stays inside the image for each visited
      // pixel.
      int x0 = Math.Max(roi.Left, kernelRadius);
      int y0 = Math.Max(roi.Top, kernelRadius);
      int x1 = Math.Min(roi.Right, width - kernelRadius);
      int y1 = Math.Min(roi.Bottom, height - kernelRadius);

      if (grayscale)
      {
        // The offset moves from the Roi origin to the first clamped pixel. Source and target share
        // the stride.
        int startOffetPixels = (x0 - roi.Left) + (y0 - roi.Top) * stride;
        byte* ptrSrc = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride) + startOffetPixels;
        byte* ptrDst = executionInfo.GetStartPointer((byte*)targetImagePointer, stride) + startOffetPixels;
        byte* ptrSrch, ptrDsth;

        for (int y = y0; y < y1; y++)
        {
          ptrSrch = ptrSrc;
          ptrDsth = ptrDst;
          for (int x = x0; x < x1; x++)
          {
            // Kernel start positions relative to the pixel are: 0 at (-r,-r) top-left, 1 at
            // (+gap,-r) top-right, 2 at (-r,+gap) bottom-left, and 3 at (+gap,+gap) bottom-right.
            this.kernels[0].ExternalData = CreateKernelInfo(
              (IntPtr)(ptrSrch + (-kernelRadius - kernelRadius * stride)), 
              stride, width, height);
            this.kernels[1].ExternalData = CreateKernelInfo(
              (IntPtr)(ptrSrch + (adjustGap - kernelRadius * stride)), 
              stride, width, height);
            this.kernels[2].ExternalData = CreateKernelInfo(
              (IntPtr)(ptrSrch + (-kernelRadius + adjustGap * stride)),
              stride, width, height);
            this.kernels[3].ExternalData = CreateKernelInfo(
              (IntPtr)(ptrSrch + (adjustGap + adjustGap * stride)),
              stride, width, height);

            *ptrDsth = this.Evaluate();

            ++ptrDsth;
            ++ptrSrch;
          }
          ptrSrc += stride;
          ptrDst += stride;
        }
      }
      else 
      {
        // Color images are rejected before any pixel is written.
        throw new NotSupportedException("'FindSquarePatternCorners' does not yet support color image processing.");
      }
    }

    private static DataInfo CreateKernelInfo(IntPtr ptr, int stride, int width, int height)
    {
      return new DataInfo() { StartPointer = ptr, ImageHeight = height, ImageWidth = width, Stride = stride };
    }

    /// <summary>
    /// Returns 0 only after all three stages pass: each area is flat, diagonal peaks match, and the
    /// diagonals contrast.
    /// </summary>
    public byte Evaluate()
    {
      Histogram histo1 = kernels[0].GetHistogram();
      Histogram histo2 = kernels[1].GetHistogram();
      Histogram histo3 = kernels[2].GetHistogram();
      Histogram histo4 = kernels[3].GetHistogram();

      if (!Evaluate(histo1) || !Evaluate(histo2) || !Evaluate(histo3) || !Evaluate(histo4))
        return 255; // no match

      int peak1, peak2, peak3, peak4;
      // Kernels 0 and 3 form the top-left/bottom-right diagonal, and kernels 1 and 2 form the
      // other. The peaks are passed on to CrossCheck in that order.
      if (!Evaluate(histo1, histo4, out peak1, out peak2) || !Evaluate(histo2, histo3, out peak3, out peak4))
        return 255; // no match

      if (!CrossCheck(peak1, peak2, peak3, peak4))
        return 255; // no match

      return 0; // found one
    }

    private bool CrossCheck(int peakTopLeft, int peakBottomRight, int peakTopRight, int peakBottomLeft)
    {
      // Uses integer averages. For example, peaks of 40 and 44 average to 42, and 200 and 210
      // average to 205. The delta of 163 passes the default of 25.
      return  Math.Abs((peakTopLeft + peakBottomRight) / 2 - (peakTopRight + peakBottomLeft) / 2) >= MinimumCrossDelta;
    }

    private bool Evaluate(Histogram histo)
    {
      int min, max;

      if (!histo.GetRange(out min, out max))
        return false;

      // An area passes when its gray values span at most MaximumRange. An empty histogram fails.
      return (max - min) <= MaximumRange;
    }

    private bool Evaluate(Histogram histo1, Histogram histo2, out int peak1, out int peak2)
    {
      peak1 = histo1.GetPeak();
      peak2 = histo2.GetPeak();
      // A peak at gray value 0 fails the pair, which also keeps the division below from dividing
      // by zero.
      if (peak1 == 0 || peak2 == 0)
        return false;

      // Peaks of 40 and 44 give a ratio of 0.909, a deviation of 0.091. That is within 1 − 0.9 =
      // 0.1, so the pair passes.
      return Math.Abs((double)peak1 / (double)peak2 - 1.0) <= 1.0 - PairMinimumSimilarity;
    }
  }
}
