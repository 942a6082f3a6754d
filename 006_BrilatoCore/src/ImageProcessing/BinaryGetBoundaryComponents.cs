/*
 * Copies into the target every labelled region whose bounding box touches an image edge; regions
 * away from the edges leave the target unchanged.
 */
using System;
using System.Drawing;

namespace Brilato.Core.ImageProcessing
{
	public class BinaryGetBoundaryComponents: BinaryComponentTask
	{
		public BinaryGetBoundaryComponents(IntPtr labelImage32bpp): base(labelImage32bpp) { }

		public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
		{
			var regions = CCL.Regions;
			if(regions.Count == 0) return;
			foreach(var region in regions)
			{
				Rectangle bounds = region.BoundingBox;
				// Rectangle.Right is Left plus Width, so Right equal to width means the box ends
				// at the image's right edge; Bottom is checked against height in the same way.
				if(bounds.Left == 0 || bounds.Top == 0 || bounds.Right == width || bounds.Bottom == height) region.ToImage(targetImagePointer, stride, width, height, false);
			}
		}
	}
}
