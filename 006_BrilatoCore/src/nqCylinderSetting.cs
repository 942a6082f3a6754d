/*
 * Holds a named cylinder length whose real value is the user-entered length plus an offset, in
 * millimetres.
 */
using System;

namespace Brilato.Core
{
  public class nqCylinderSetting
  {
    public string Name { get; set; }

    public double UserEnteredLength_mm { get; set; }

    public double LengthOffset_mm { get; set; }

    public double RealLength_mm
    {
      // For example, 100 mm entered plus a 0.5 offset gives 100.5.
      get { return UserEnteredLength_mm + LengthOffset_mm; }
    }

    public nqCylinderSetting()
    {
      Name = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
    }

    public nqCylinderSetting(string aName)
    {
      Name = aName;
    }

    public override string ToString()
    {
      return Name;
    }
  }
}
