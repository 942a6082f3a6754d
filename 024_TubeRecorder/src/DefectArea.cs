/*
 * Holds one defect's enhanced rectangle, blob header offset, header and data flag together.
 */
using System.Drawing;
using TubeRecorder.DefectFile;
using TubeUtilities;

namespace TubeRecorder
{
	public struct DefectArea
	{
		public Rectangle EnhancedRect;
		public long BlobHeaderOffset;
		public DefectHeaderV2 Header;
		public bool HasData;
		internal int Count;
	}
}
