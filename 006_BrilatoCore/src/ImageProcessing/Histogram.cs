/*
 * Counts 8-bit pixel values in a rectangle, then reports the most frequent value or the lowest and
 * highest values present.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using System.Collections.Generic;

  public class Histogram
  {
    private const int NumberOfElements = 256;

    private List<int> elements;

    

    public Histogram()
    {
      // Holds 256 bins, one per possible byte value.
      this.elements = new List<int>(new int[NumberOfElements]);
    }

    public void Reset()
    {
      for (int i = 0, iMax = this.elements.Count; i < iMax; ++i)
      {
        this.elements[i] = 0;
      }
    }

    /// <summary>
    /// Adds to the existing counts without clearing them, so call Reset first for a fresh
    /// histogram.
    /// </summary>
    public unsafe void Calculate(IntPtr startPointer, int imageStride, int width, int height)
    {
      byte* ptrLine = (byte*)startPointer;
      byte* ptr;
      for (int y = 0; y < height; y++)
      {
        ptr = ptrLine;
        for (int x = 0; x < width; x++)
        {
          ++this.elements[*ptr];

          ++ptr;
        }
        ptrLine += imageStride;
      }
    }

    public int GetPeak()
    {
      // Uses a strict comparison, so on ties the lowest gray value wins. An empty histogram
      // returns -1.
      int peakIndex = -1;
      int valueMax = 0;
      for (int i = 0, iMax = this.elements.Count; i < iMax; ++i)
      {
        if (this.elements[i] > valueMax)
        {
          valueMax = this.elements[i];
          peakIndex = i;
        }
      }
      return peakIndex;
    }

    /// <summary>
    /// Finds the first and last non-empty bins. Counts only at 10 and 200 give 10 and 200. An empty
    /// histogram returns false with both set to -1.
    /// </summary>
    public bool GetRange(out int left, out int right)
    {
      left = right = -1;

      for (int i = 0, iMax = this.elements.Count; i < iMax; ++i)
      {
        if (this.elements[i] > 0)
        {
          left = i;
          break;
        }
      }

      for (int i =this.elements.Count - 1; i >= 0; --i)
      {
        if (this.elements[i] > 0)
        {
          right = i;
          break;
        }
      }

      return left != -1;
    }
  }
}
