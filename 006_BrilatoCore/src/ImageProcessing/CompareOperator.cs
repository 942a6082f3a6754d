using System.Drawing;
using System.Runtime.CompilerServices;

namespace Brilato.Core.ImageProcessing
{
  /// <summary>
  /// This class implements ICompareOperator for uints.
  /// </summary>
  public class CompareEqualsUint : ICompareOperator<uint, uint>
  {
    public bool Compare(uint value, uint valueToCompare)
    {
      return value == valueToCompare;
    }
  }

  /// <summary>
  /// This class implements ICompareOperator for colors.
  /// </summary>
  public class CompareEqualsColor : ICompareOperator<Color, Color>
  {
    public bool Compare(Color value, Color valueToCompare)
    {
      return value == valueToCompare;
    }
  }

  /// <summary>
  /// This class implements ICompareOperator for colors without checking alpha.
  /// </summary>
  public class CompareEqualsColorWithoutAlpha : ICompareOperator<Color, Color>
  {
    public bool Compare(Color value, Color valueToCompare)
    {
      int a = value.ToArgb();
      uint b = (uint)valueToCompare.ToArgb();
      // Shifting left by 8 and back right drops the alpha byte, so only RGB is compared.
      return ((uint)a << 8 >> 8) == (b << 8 >> 8);
    }
  }
}
