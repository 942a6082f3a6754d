/*
 * Copies into the target the one labelled region with the largest bounding-box size; the source
 * pointer is not read. The early return keeps First off an empty list, where it would throw.
 */
using System;
using System.Linq;

namespace Brilato.Core.ImageProcessing
{
	public class BinaryGetBiggestConnectedComponent : BinaryComponentTask
	{
		public BinaryGetBiggestConnectedComponent(IntPtr labelImage32bpp) : base(labelImage32bpp) { }

		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			var regions = CCL.Regions;
			if(regions.Count == 0) return;
			var biggestRegion = regions.Max(x => x.BoundingBoxSize);
			// When several regions share the largest size, the first one in list order wins.
			var region = regions.Where(x => x.BoundingBoxSize == biggestRegion).First();
			region.ToImage(targetImagePointer, stride, width, height, false);
		}
	}
}
