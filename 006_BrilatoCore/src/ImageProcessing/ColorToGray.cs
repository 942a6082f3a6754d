/*
 * Holds two gray conversions. ColorToGray maps 32-bit source pixels to one-byte target pixels by
 * table: the first ColorsToCheck entry matching a pixel picks the GrayValuesToSet entry at the
 * same index, and unmatched pixels leave the target byte unchanged. ColorToGrayConversion computes
 * a gray value for every pixel in the execution region according to Mode. It writes that value as
 * a byte or, when TargetIsColorImage is set, as an opaque ARGB pixel with it in red, green and
 * blue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
  /// <summary>
  /// This class compresses the source colors to grayValues. 
  /// ColorToGrayConversion provides more options.
  /// </summary>
  public class ColorToGray : ImageTranslateTask
  {
    public IAssignOperator<byte> AssignOperator { get; set; } = new AssignEqualsByte();
    public ICompareOperator<Color, Color> CompareOperator { get; set; } = new CompareEqualsColorWithoutAlpha();

    public ColorToGray()
    {
    }

    public ColorToGray(List<Color> colorsToCheck, List<byte> grayValuesToSet)
    {
      ColorsToCheck = colorsToCheck;
      GrayValuesToSet = grayValuesToSet;
    }

    public List<Color> ColorsToCheck { get; set; }
    public List<byte> GrayValuesToSet { get; set; }

    public override unsafe void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      CheckTargetImageSize(width, height);
      int strideSrc = width;
      // Target rows step by the gray stride derived from the target width, while source rows step
      // by width pixels.
      int strideDst = ImageTask.GetStrideGrayFromWidth(TargetImageSize.Width);

      GetStartPointersColorToGrayscale(sourceImagePointer, targetImagePointer, strideSrc, strideDst,
        out uint* ptrSrc, out byte* ptrDst);
        
      IAssignOperator<byte> assignOperator = AssignOperator;
      ICompareOperator<Color, Color> compareOperator = CompareOperator;
      List<Color> colorsToCheck = ColorsToCheck;
      int linesToProcess = NumberOfLinesToProcess;
      int pixelToProcess = NumberOfPixelToProcessPerLine;
      for (int y = 0; y < linesToProcess; y++)
      {
        uint* ptrSrcPixel = ptrSrc;
        byte* ptrDstPixel = ptrDst;

        for (int x = 0; x < pixelToProcess; x++)
        {
          for (int i = 0, idx = colorsToCheck.Count; i < idx; i++)
          {
            if (!compareOperator.Compare(colorsToCheck[i], Color.FromArgb((int)*ptrSrcPixel))) continue;

            // GrayValuesToSet needs an entry for every index of ColorsToCheck.
            assignOperator.Assign(GrayValuesToSet[i], ptrDstPixel);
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

  public unsafe class ColorToGrayConversion : ImageTask
  {
    public ColorToGrayConversionMode Mode { get; set; }
    public bool TargetIsColorImage { get; set; }
    public byte Background { get; set; } = 255;
    public byte Foreground { get; set; }

    public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      ExecutionInfo executionInfo = GetExecutionInfo(width, height);
      Rectangle roi = executionInfo.Roi;
      ColorToGrayConversionMode mode = Mode;
      bool isColorImage = TargetIsColorImage;

      // Both destination pointers start in the same buffer, but only one is written, chosen by
      // TargetIsColorImage. The byte pointer steps by stride and the int pointer by width.
      int* source = executionInfo.GetStartPointer((int*)sourceImagePointer, width);
      byte* destinationGray = executionInfo.GetStartPointer((byte*)targetImagePointer, stride);
      int* destinationColoredGray = executionInfo.GetStartPointer((int*)targetImagePointer, width);
      int* sourcePtr;
      byte* sourceGrayPtr;
      int* targetGrayPtr;

      for (int y = roi.Top; y < roi.Bottom; y++)
      {
        sourcePtr = source;
        sourceGrayPtr = destinationGray;
        targetGrayPtr = destinationColoredGray;
        for (int x = roi.Left; x < roi.Right; x++, sourcePtr++, sourceGrayPtr++, targetGrayPtr++)
        {
          // Channels are held as doubles so the modes below use floating point, and the casts to
          // byte truncate: Average of 10, 11 and 11 is 10.67, stored as 10.
          double r = *sourcePtr >> 16 & 0xFF;
          double g = *sourcePtr >> 8 & 0xFF;
          double b = *sourcePtr & 0xFF;

          // Foreground stays as the result for a mode no case handles.
          byte targetPixel = Foreground;
          switch (mode)
          {
            case ColorToGrayConversionMode.Average:
              targetPixel = (byte)((r + g + b) / 3.0);
              break;
            case ColorToGrayConversionMode.Median:
              // Sorting three values and taking the middle gives the median: r 200, g 50 and b 120
              // give 120.
              double[] array = { r, g, b };
              System.Array.Sort(array);
              targetPixel = (byte)array[1];
              break;
            case ColorToGrayConversionMode.Minimum:
              targetPixel = (byte)(System.Math.Min(System.Math.Min(r, g), b));
              break;
            case ColorToGrayConversionMode.Maximum:
              targetPixel = (byte)(System.Math.Max(System.Math.Max(r, g), b));
              break;
            case ColorToGrayConversionMode.Perceptive:
              // https://de.wikipedia.org/wiki/Graustufen
              targetPixel = (byte)(0.2989 * r + 0.5870 * g + 0.1140 * b);
              break;
            case ColorToGrayConversionMode.Binary:
              // Fully transparent pixels and pure white become Background, and every other pixel
              // becomes Foreground.
              targetPixel = (*sourcePtr >> 24 & 0xFF) == 0 || (b == 255 && g == 255 && r == 255) ? Background : Foreground;
              break;
            case ColorToGrayConversionMode.Red:
              targetPixel = (byte)r;
              break;
            case ColorToGrayConversionMode.Green:
              targetPixel = (byte)g;
              break;
            case ColorToGrayConversionMode.Blue:
              targetPixel = (byte)b;
              break;
          }

          if (isColorImage)
          {
            // Starts from opaque black, so gray 0x80 gives 0xFF808080.
            int rgbValue = unchecked((int)0xFF000000);

            rgbValue += targetPixel << 16;
            rgbValue += targetPixel << 8;
            rgbValue += targetPixel;

            *targetGrayPtr = rgbValue;
          }
          else
          {
            *sourceGrayPtr = targetPixel;
          }
        }

        source += width;
        destinationGray += stride;
        destinationColoredGray += width;
      }
    }
  }
}
