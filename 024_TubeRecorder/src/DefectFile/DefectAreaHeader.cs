/*
 * Packs one defect area into a fixed, padding-free record: its rectangle, type flags, lane and
 * image masks, sub-type, ID and measurement difference. The public constructors pass a defect
 * header, a variable-data result or a measurement result to a private constructor. That
 * constructor narrows the rectangle to 16-bit fields and clears the validation and measurement
 * values, and then the caller's body sets its own value. A V1 header converts with its masks, ID
 * and type left zero or unknown. Rect rebuilds a rectangle from the stored fields.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features.Measurement;
using TubeContracts.Inspection.VariableData;

namespace TubeRecorder.DefectFile
{
	/// <summary>
	/// With Pack = 1 the fields sit back to back in declaration order, so the byte ImageMask
	/// directly follows the double.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct DefectAreaHeader
	{
		public InspectionDefectType DefectType;
		public ushort X;
		public ushort Y;
		public ushort Width;
		public ushort Height;
		public uint LaneMask;
		public uint SubDefectType;
		public VDPAddResult ValidationDefectType;
		public int ID;
		public double MeasurementDifferenceMM;
		public byte ImageMask;

		public bool ShowRect
		{
			// This is true while the ShowNoRect bit is clear, and the setter changes only that
			// bit.
			get => (DefectType & InspectionDefectType.ShowNoRect) == 0;
			set
			{
				if (value)
					DefectType &= ~InspectionDefectType.ShowNoRect;
				else
					DefectType |= InspectionDefectType.ShowNoRect;
			}
		}

		/// <summary>
		/// The blob header offset is stored in ID.
		/// </summary>
		public DefectAreaHeader(Rectangle enhancedRectangle, int blobHeaderOffset, DefectHeaderV2 header)
			: this(enhancedRectangle, InspectionDefectType.Result, new LaneImageMask(header.LaneMask, header.ImageMask), (uint)header.DefectFlags, blobHeaderOffset)
		{
		}

		public DefectAreaHeader(Rectangle rect, IViewableVariableDataInspectionResult res)
			: this(rect, res.InspectionDefectType, res.LaneMask, res.DefectType, res.ID)
		{
			ValidationDefectType = res.DatabaseResult;
		}

		public DefectAreaHeader(Rectangle rect, IMeasurementResult res)
			: this(rect, InspectionDefectType.Measurement, res.LaneMask, (uint)res.MeasurementError, res.ID)
		{
			MeasurementDifferenceMM = res.DifferenceInMillimeter;
		}

		/// <param name="id">id in defect file</param>
		private DefectAreaHeader(Rectangle rect, InspectionDefectType defectType, LaneImageMask laneMask, uint subDefectType, int id)
		{
			// In an unchecked context these casts wrap, so a Left of 70000 becomes 4464.
			X = (ushort)rect.Left;
			Y = (ushort)rect.Top;
			Width = (ushort)rect.Width;
			Height = (ushort)rect.Height;
			DefectType = defectType;
			LaneMask = laneMask.LaneMask;
			ImageMask = laneMask.ImageMask;
			SubDefectType = subDefectType;
			ValidationDefectType = VDPAddResult.Unknown;
			ID = id;
			MeasurementDifferenceMM = 0;
		}

		internal DefectAreaHeader(DefectAreaHeaderV1 v1)
		{
			X = (ushort)v1.X;
			Y = (ushort)v1.Y;
			Width = (ushort)v1.Width;
			Height = (ushort)v1.Height;
			LaneMask = SubDefectType = 0;
			ImageMask = 0;
			ID = 0;
			ValidationDefectType = VDPAddResult.Unknown;
			DefectType = InspectionDefectType.Unknown;
			MeasurementDifferenceMM = 0;
		}

		public Rectangle Rect => new Rectangle(X, Y, Width, Height);
	}
}
