using System;
using System.Drawing;

namespace JalbeNix.ServiceRegistry
{
	public static class LaneExtensions
	{
		/// <summary>
		/// The lane's camera columns from row top up to row bottom (exclusive). A mirrored camera
		/// gives LeftCam right of RightCam; the rectangle starts at the smaller one.
		/// </summary>
		public static Rectangle GetRect( this ILane me, int top, int bottom )
		{
			return new Rectangle( Math.Min( me.LeftCam, me.RightCam ), top, me.WidthCam, bottom - top );
		}
	}
}
