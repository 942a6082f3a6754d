/*
 * Holds the settings for a flood fill: the seed point, the threshold, and a pointer to the bounds
 * buffer. It declares no Execute of its own.
 */
namespace Brilato.Core.ImageProcessing
{
  using System;
  using System.Drawing;

  public class FloodFill : ImageTask
  {
    public FloodFill()
    {
    }

    public FloodFill(Point seed, byte threshold)
    {
      this.Seed = seed;
      this.Threshold = threshold;
    }

    public byte Threshold { get; set; }

    public Point Seed { get; set; }

    public IntPtr FloodBoundsBufferPointer { get; set; }
  }
}
