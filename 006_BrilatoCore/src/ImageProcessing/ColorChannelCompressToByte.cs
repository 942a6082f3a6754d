using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
  /// <summary>
  /// This class copies source into target image. It conditional compresses ARGB
  /// sourceImagePointer to ARGB targetImagePointer. 
  /// IColorChannelCompressor determines the compression algorithm.
  /// </summary>
  public class ColorChannelCompressToByte : ImageTranslateTask
  {
    public IColorChannelCompressor Compressor { get; set; } = new BlueChannelCompressor();

    /// <summary>
    /// Compression delegate that is called for every group of source pixels. When nothing
    /// has been set, a default compression method is used during Execute.
    /// </summary>
    public Func<IntPtr, IntPtr, long> ConditionalCompress { get; set; }

    public Color? MaskColor { get; set; }
    public bool CheckConditionMaskNegative { get; set; }

    public bool MirrorX { get; set; }
    public bool MirrorY { get; set; }

    public long CompressedPixelCount { get; set; }

    protected unsafe void GetStartPointersColorToColor(IntPtr sourceImagePointer, IntPtr targetImagePointer,
      int strideSrc, int strideDst, out uint* ptrSrc, out uint* ptrDst, out int dstStepX, out int dstStepY)
    {
      // With no mirroring, the target walks forward by one word per group of four source pixels
      // and by one row per line.
      dstStepX = dstStepY = 1;
      GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, strideSrc, strideDst, out ptrSrc,
        out ptrDst);
      if (!MirrorX && !MirrorY)
        return;

      if (MirrorX)
      {
        dstStepX = -1;
        // strideDst counts source pixels, four to a word, so (strideDst + 3) / 4 - 1 is the last
        // word of the first target row's compressed data; MirrorX starts writing there and moves
        // backwards.
        ptrDst += (strideDst + 3) / 4 - 1;
      }

      if (MirrorY)
      {
        dstStepY = -1;
        // Start the target at the last row and step rows backwards for MirrorY.
        ptrDst += strideDst * (TargetImageSize.Height - 1);
      }
    }

    /// <summary>
    /// This method compresses the source pixels into the target without checks.
    /// </summary>
    /// <param name="sourceImagePointer"></param>
    /// <param name="targetImagePointer"></param>
    /// <returns>Always 1.</returns>
    public unsafe long UnconditionalCompress(IntPtr sourceImagePointer, IntPtr targetImagePointer)
    {
      Compressor.Compress((uint*)sourceImagePointer, (uint*)targetImagePointer);
      return 1;
    }

    /// <summary>
    /// This method copies the image from the source to target if the bit of the mask
    /// is 1.
    /// </summary>
    /// <param name="sourceImagePointer"></param>
    /// <param name="targetImagePointer"></param>
    /// <returns>0 - nothing copied, 1 - copied.</returns>
    public unsafe long CompressCheckMaskPositive(IntPtr sourceImagePointer, IntPtr targetImagePointer)
    {
      uint* src = (uint*)sourceImagePointer;

      // Any bit shared between the first source pixel and the mask color triggers the copy. Only
      // the first pixel of the group of four is tested.
      if ((*src & MaskColor.Value.ToArgb()) != 0)
      {
        Compressor.Compress(src, (uint*)targetImagePointer);
        return 1;
      }

      return 0;
    }

    /// <summary>
    /// This method copies the image from the source to target if the bit of the mask
    /// is 0.
    /// </summary>
    /// <param name="sourceImagePointer"></param>
    /// <param name="targetImagePointer"></param>
    /// <returns>0 - nothing copied, 1 - copied.</returns>
    public unsafe long CompressCheckMaskNegative(IntPtr sourceImagePointer, IntPtr targetImagePointer)
    {
      uint* src = (uint*)sourceImagePointer;

      if ((*src & MaskColor.Value.ToArgb()) == 0)
      {
        Compressor.Compress(src, (uint*)targetImagePointer);
        return 1;
      }

      return 0;
    }

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width,
      int height)
    {
      CheckTargetImageSize(width, height);
      CompressedPixelCount = 0;
      // A locally chosen condition is set only for this run and cleared at the end, so a MaskColor
      // change is picked up next time.
      bool setConditionInside = ConditionalCompress == null;
      if (setConditionInside)
        //no check method set from outside then set a local default check method. 
      {
        ConditionalCompress = UnconditionalCompress;
        if (MaskColor != null)
        {
          if (CheckConditionMaskNegative)
            ConditionalCompress = CompressCheckMaskNegative;
          else
            ConditionalCompress = CompressCheckMaskPositive;
        }
      }

      // A missing region defaults to the whole image for this run only, like the condition above.
      bool setRoiInside = Roi == null;
      ExecutionInfo executionInfo = GetExecutionInfo(width, height);
      Roi = executionInfo.Roi;
      int strideSrc = stride;
      
      // Target rows are stepped by TargetImageSize.Width words, one word per four source pixels.
      int strideDst = TargetImageSize.Width;

      // When rows are mirrored in X, the packed byte order is flagged as inverse so the compressor
      // can reverse it.
      Compressor.ByteOrderInverse = MirrorX;
      GetStartPointersColorToColor(sourceImagePointer, targetImagePointer, strideSrc, strideDst,
        out uint* ptrSrc, out uint* ptrDst, out int dstStepX, out int dstStepY);

      uint* sourcePtr;
      uint* destPtr;
      int linesToProcess = NumberOfLinesToProcess;
      // Rounds width / 4 up. For example, width 10 gives 3 groups. The last group reads up to 2
      // pixels past the row's width.
      int pixelToProcess = width / 4;
      int dstStepYAdjusted = strideDst * dstStepY;
      while (pixelToProcess * 4 < width)
        pixelToProcess++;

      for (int y = 0; y < linesToProcess; y++)
      {
        sourcePtr = ptrSrc;
        destPtr = ptrDst;
        for (int x = 0; x < pixelToProcess; x++)
        {
          CompressedPixelCount += ConditionalCompress((IntPtr)sourcePtr, (IntPtr)destPtr);
          sourcePtr += 4;
          destPtr += dstStepX;
        }

        // Source rows advance by stride uint elements, so stride is taken here as a pixel count,
        // not a byte count.
        ptrSrc += strideSrc;
        ptrDst += dstStepYAdjusted;
      }

      if (setConditionInside)
        // if the check method has been referenced from here then remove it immediately.
        // opening for the next run. 
        ConditionalCompress = null;
      if (setRoiInside)
        Roi = null;
    }
  }
}
