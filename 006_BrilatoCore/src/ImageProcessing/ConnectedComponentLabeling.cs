/*
 * Passes labeling to the supplied IConnectedComponentLabeling and stores the label count it
 * returns. When GenerateRegions is set, it then builds one Region per label from the labeled
 * target image.
 */
using System;
using System.Collections.Generic;

namespace Brilato.Core.ImageProcessing
{
  public class ConnectedComponentLabeling : ImageTask
  {
    private readonly List<Region> regions = new List<Region>();

    public ConnectedComponentLabeling(IConnectedComponentLabeling ccl)
    {
      this.ccl = ccl;
    }

    public List<Region> Regions => regions;

    public bool GenerateRegions { get; set; }
    public int LabelCount { get; set; } = 0;

    public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
    {
      // Filled by the labeling call through ref and passed to every Region.
      int maxPixelPerLabel = 0;
      LabelCount = ccl.Execute(sourceImagePointer, targetImagePointer, stride, width, height, ref maxPixelPerLabel);

      regions.Clear();

      if (!GenerateRegions)
      {
        return;
      }

      // Labels run from 1 to LabelCount, so a count of 0 builds no region.
      for (uint i = 1; i <= LabelCount; i++)
      {
        // Regions from earlier runs are cleared above, so only this run's regions are kept.
        regions.Add(new Region(targetImagePointer, maxPixelPerLabel, width, height, i, 0, int.MaxValue, true));
      }
    }

    private readonly IConnectedComponentLabeling ccl;
  }
}
