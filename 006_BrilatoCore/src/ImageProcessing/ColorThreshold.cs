using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
  /// <summary>
  /// This class stores parameters of one color channel like red, green blue or alpha.
  /// No opacity.
  /// </summary>
  public class ColorThreshold
  {
    /// <summary>
    /// The minimum value of the color channel.
    /// </summary>
    public byte Minimum = 0;

    /// <summary>
    /// The maximum value of the color channel.
    /// </summary>
    public byte Maximum = 255;

    public ColorThreshold()
    { }

    public ColorThreshold(byte min, byte max)
    {
      Minimum = min;
      Maximum = max;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsOutOfLimit(byte grayValue)
    {
      // Both limits are inclusive. If Minimum is greater than Maximum, every value is out of
      // limit.
      return (grayValue < this.Minimum || grayValue > this.Maximum);
    }
  }

  /// <summary>
  /// This class stores parameters of a three channel color image. Usually the pixel 
  /// values are 32bit wide in which 8bit are reserved for the color channels red, green, 
  /// blue and one 8bit for an opacity (alpha). In this case the class stores 3 x 8bit 
  /// in triples for reach pixel of an image
  /// </summary>
  public class ColorThresholds
  {
    /// <summary>
    /// Red color channel values.
    /// </summary>
    public ColorThreshold Red = new ColorThreshold();
    /// <summary>
    /// Green color channel values.
    /// </summary>
    public ColorThreshold Green = new ColorThreshold();
    /// <summary>
    /// Blue color channel values.
    /// </summary>
    public ColorThreshold Blue = new ColorThreshold();

    public ColorThresholds()
    { }

    public ColorThresholds(byte min, byte max)
    {
      Red = new ColorThreshold(min, max);
      Green = new ColorThreshold(min, max);
      Blue = new ColorThreshold(min, max);
    }

    public ColorThresholds(byte minR, byte maxR, byte minG, byte maxG, byte minB, byte maxB)
    {
      Red = new ColorThreshold(minR, maxR);
      Green = new ColorThreshold(minG, maxG);
      Blue = new ColorThreshold(minB, maxB);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsOutOfLimit(byte grayValueRed, byte grayValueGreen, byte grayValueBlue)
    {
      // A pixel is rejected if any single channel is outside its range.
      return (Red.IsOutOfLimit(grayValueRed)
        || Green.IsOutOfLimit(grayValueGreen)
        || Blue.IsOutOfLimit(grayValueBlue));
    }
  }
}
