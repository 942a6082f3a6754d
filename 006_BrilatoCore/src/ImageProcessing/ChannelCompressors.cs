/*
 * Packs one 8-bit channel from four consecutive 32-bit ARGB pixels into one 32-bit word. The
 * pointer overload reads the four pixels and passes them on, in reverse when ByteOrderInverse is
 * set. Each subclass takes blue, green, red or a weighted gray, putting the result for the first
 * argument in the lowest byte and the result for the last argument in the highest.
 */
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
  public abstract unsafe class BaseChannelCompressor : IColorChannelCompressor
  {
    public abstract void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer);

    public bool ByteOrderInverse { get; set; }

    /// <summary>
    /// C# evaluates arguments left to right, so the post-increments pass pixels 0 to 3 in order;
    /// only the local copy of the pointer moves.
    /// </summary>
    public void Compress(uint* sourceImagePointer, uint* targetImagePointer)
    {

      // ByteOrderInverse passes the pixels in reverse, so pixel 3 goes to the lowest byte.
      if (ByteOrderInverse)
        Compress(sourceImagePointer[3], sourceImagePointer[2], sourceImagePointer[1], sourceImagePointer[0], targetImagePointer);
      else
        Compress(*sourceImagePointer++, *sourceImagePointer++, *sourceImagePointer++, *sourceImagePointer, targetImagePointer);
    }
  }

  public unsafe class BlueChannelCompressor : BaseChannelCompressor
  {
    public override void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer)
    {
      // Blue is each pixel's low byte: blue values 0x33, 0x44, 0x55 and 0x66 for pixels 0 to 3
      // pack to 0x66554433.
      uint val = (sourceValue3 & 0xFF) << 24;
      val |= (sourceValue2 & 0xFF) << 16;
      val |= (sourceValue1 & 0xFF) << 8;
      val |= sourceValue0 & 0xFF;

      *targetImagePointer = val;
    }
  }

  public unsafe class GreenChannelCompressor : BaseChannelCompressor
  {
    public override void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer)
    {
      uint val = (sourceValue3 >> 8 & 0xFF) << 24;
      val |= (sourceValue2 >> 8 & 0xFF) << 16;
      val |= (sourceValue1 >> 8 & 0xFF) << 8;
      val |= sourceValue0 >> 8 & 0xFF;

      *targetImagePointer = val;
    }
  }

  public unsafe class RedChannelCompressor : BaseChannelCompressor
  {
    public override void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer)
    {
      uint val = (sourceValue3 >> 16 & 0xFF) << 24;
      val |= (sourceValue2 >> 16 & 0xFF) << 16;
      val |= (sourceValue1 >> 16 & 0xFF) << 8;
      val |= sourceValue0 >> 16 & 0xFF;

      *targetImagePointer = val;
    }
  }

  public unsafe class GrayChannelCompressor : BaseChannelCompressor
  {
    public override void Compress(uint sourceValue0, uint sourceValue1, uint sourceValue2, uint sourceValue3, uint* targetImagePointer)
    {
      // The weights sum to 0.9999, so each result fits in a byte and the shift cannot spill into
      // the next byte; pure red 255 gives 76.2, truncated to 76.
      uint val = (uint)(0.2989 * (sourceValue3 >> 16 & 0xFF) + 0.5870 * (sourceValue3 >> 8 & 0xFF) + 0.1140 * (sourceValue3 & 0xFF)) << 24;
      val |= (uint)(0.2989 * (sourceValue2 >> 16 & 0xFF) + 0.5870 * (sourceValue2 >> 8 & 0xFF) + 0.1140 * (sourceValue2 & 0xFF)) << 16;
      val |= (uint)(0.2989 * (sourceValue1 >> 16 & 0xFF) + 0.5870 * (sourceValue1 >> 8 & 0xFF) + 0.1140 * (sourceValue1 & 0xFF)) << 8;
      val |= (uint)(0.2989 * (sourceValue0 >> 16 & 0xFF) + 0.5870 * (sourceValue0 >> 8 & 0xFF) + 0.1140 * (sourceValue0 & 0xFF));

      *targetImagePointer = val;
    }
  }
}
