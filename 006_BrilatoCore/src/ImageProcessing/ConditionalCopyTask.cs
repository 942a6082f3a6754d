/*
 * Calls Evaluate once for each pixel position in the execution region with matching source and
 * target pointers, leaving all reading and writing to the delegate. When a row's padding is under
 * four the image is walked as bytes stepped by stride; otherwise it is walked as 32-bit pixels
 * stepped by width.
 */
using System;

namespace Brilato.Core.ImageProcessing
{
  public class ConditionalCopyTask : ImageTask
  {
    /// <summary>
    /// Must be set before Execute; a null delegate throws NullReferenceException at the first pixel
    /// visited.
    /// </summary>
    public Action<IntPtr, IntPtr> Evaluate { get; set; }

    public unsafe override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      // Stride 1000 with width 1000 selects bytes, and stride 4000 with width 1000 selects 32-bit
      // pixels.
      bool useByteArray = (stride - width) < 4;
      byte* source;
      byte* destArray;

      byte* sourcePtr;
      byte* destPtr;

      ExecutionInfo executionInfo = GetExecutionInfo(width, height);
      var roi = executionInfo.Roi;

      if (useByteArray)
      {
        source = executionInfo.GetStartPointer((byte*)sourceImagePointer, stride);
        destArray = executionInfo.GetStartPointer((byte*)targetImagePointer, stride);

        int x, y;
        for (y = roi.Top; y < roi.Bottom; y++)
        {
          sourcePtr = source;
          destPtr = destArray;
          for (x = roi.Left; x < roi.Right; x++)
          {
            Evaluate((IntPtr)sourcePtr, (IntPtr)destPtr);
            sourcePtr++;
            destPtr++;
          }
          source += stride;
          destArray += stride;
        }
        return;
      }

      uint* src = (uint*)executionInfo.GetStartPointer((int*)sourceImagePointer, width);
      uint* dest = (uint*)executionInfo.GetStartPointer((int*)targetImagePointer, width);
      uint* s;
      uint* d;

      for (int y = roi.Top; y < roi.Bottom; y++)
      {
        s = src;
        d = dest;
        for (int x = roi.Left; x < roi.Right; x++)
        {
          Evaluate((IntPtr)s, (IntPtr)d);
          s++;
          d++;
        }
        src += width;
        dest += width;
      }
    }
  }
}
