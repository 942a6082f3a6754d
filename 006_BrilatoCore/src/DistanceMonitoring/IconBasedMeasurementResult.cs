/*
 * Value-type record of one icon-based registration: the ROI, the registration, subpixel and total
 * offsets in millimeters, the axis, and the offset and quality checks. Equality compares every
 * property, while the hash uses only the ROI; the two stay consistent because equal values share
 * the ROI.
 */
using System;
using System.Drawing;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.Measurement;

namespace Brilato.Core.DistanceMonitoring
{
	public struct IconBasedMeasurementResult : IIconBasedMeasurementResult, IEquatable<IconBasedMeasurementResult>
	{
		public bool InUse { get; set; }
		public Rectangle Roi { get; set; }
		public double RegistrationOffsetInMillimeter { get; set; }
		public double UpsamplingOffsetInMillimeter { get; set; }
		public double TotalOffsetInMillimeter { get; set; }
		public bool IsVertical { get; set; }
		public bool RegistrationOffsetOK { get; set; }
		public bool RegistrationQualityOK { get; set; }
		public double RegistrationQuality { get; set; }
		/// <summary>
		/// Axis letter used in the labels of ToString.
		/// </summary>
		public string StringDirection => IsVertical ? "Y" : "X";
		/// <summary>
		/// Formats with three decimals in the current culture, for example "X: 10; Y: 20; RX:
		/// 0.250; CLX: -0.038; TotalX: 0.212".
		/// </summary>
		public override string ToString()
		{
			string axis = StringDirection;
			return $"X: {Roi.X}; Y: {Roi.Y}; " + "R" + axis + ": " + RegistrationOffsetInMillimeter.ToString("0.000") + "; CL" + axis + ": " + UpsamplingOffsetInMillimeter.ToString("0.000") + "; Total" + axis + ": " + TotalOffsetInMillimeter.ToString("0.000");
		}
		public override bool Equals(object obj)
		{
			return obj is IconBasedMeasurementResult result && Equals(result);
		}
		public override int GetHashCode()
		{
			return HashCode.Combine(Roi.Left, Roi.Top, Roi.Width, Roi.Height);
		}
		public static bool operator ==(IconBasedMeasurementResult left, IconBasedMeasurementResult right) =>
			left.Equals(right);
		public static bool operator !=(IconBasedMeasurementResult left, IconBasedMeasurementResult right) =>
			!(left == right);
		public bool Equals(IconBasedMeasurementResult other)
		{
			return InUse == other.InUse &&
				Roi == other.Roi &&
				RegistrationOffsetInMillimeter == other.RegistrationOffsetInMillimeter &&
				UpsamplingOffsetInMillimeter == other.UpsamplingOffsetInMillimeter &&
				TotalOffsetInMillimeter == other.TotalOffsetInMillimeter &&
				IsVertical == other.IsVertical &&
				RegistrationOffsetOK == other.RegistrationOffsetOK &&
				RegistrationQualityOK == other.RegistrationQualityOK &&
				RegistrationQuality == other.RegistrationQuality;
		}
	}
}
