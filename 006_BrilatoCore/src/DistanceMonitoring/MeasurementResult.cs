/*
 * Holds the outcome of one distance measurement: the signed difference in millimeters, the error
 * state, icon results for both ends and the inspected rectangles. SetDifferenceInMillimeter
 * classifies the difference against the tolerances. The display and CSV methods format it in
 * millimeters or inches, as chosen at construction.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using TubeContracts;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.Measurement;

namespace Brilato.Core.DistanceMonitoring
{
	public class MeasurementResult : IMeasurementResult
	{
		public double DifferenceInMillimeter { get; private set; }

		public IIconBasedMeasurementResult IconBasedMeasurementResult { get; set; } = new IconBasedMeasurementResult();
		public IIconBasedMeasurementResult IconBasedMeasurementResultOfPartner { get; set; } = new IconBasedMeasurementResult();

		public double MeasuredDistance { get; set; }
		public LaneImageMask LaneMask { get; set; }
		public int ID { get; set; }
		/// <summary>
		/// A new result starts as not yet performed; Succeeded and Failed are derived from this
		/// value alone.
		/// </summary>
		public MeasurementFailure MeasurementError { get; set; } = MeasurementFailure.MeasurementNotYetPerformed;
		public bool Succeeded { get { return MeasurementError == MeasurementFailure.NoError; } }
		public bool Failed { get { return MeasurementError != MeasurementFailure.NoError; } }
		public string CsvString { get; private set; }
		public IEnumerable<Rectangle> InspectedRects => m_ROIs;
		private readonly double m_LeftTolerance_mm;
		private readonly double m_RightTolerance_mm;
		private bool m_Metric = true;
		private List<Rectangle> m_ROIs = new List<Rectangle>();

		public MeasurementResult(double leftToleranceInMillimeter, double rightToleranceInMillimeter, bool metric)
		{
			DifferenceInMillimeter = double.NaN;
			m_LeftTolerance_mm = leftToleranceInMillimeter;
			m_RightTolerance_mm = rightToleranceInMillimeter;
			m_Metric = metric;
		}
		internal void AddInspectedRect(Rectangle rect)
		{
			m_ROIs.Add(rect);
		}
		/// <summary>
		/// Failures other than ToleranceExceeded show as "#" plus the enum name. Values are signed
		/// unless isAbsolute, and zero shows as +0.00. Inches divide by 25.4, so 2.54 mm shows as
		/// +0.100 Inch.
		/// </summary>
		public static string ToDisplayString(bool succeeded, MeasurementFailure error, double differenceInMillimeter, bool metric, bool isAbsolute = false)
		{
			if (succeeded == false && error != MeasurementFailure.ToleranceExceeded)
			{
				return $"#{error}";
			}
			if (metric)
			{
				return $"{differenceInMillimeter.ToString(GetFormatMetric(isAbsolute), CultureInfo.CurrentCulture)} mm";
			}
			else
			{
				return $"{(differenceInMillimeter / 25.4).ToString(GetFormatInches(isAbsolute), CultureInfo.CurrentCulture)} Inch";
			}
		}

		private static string GetFormatMetric(bool isAbsolute)
		{
			return isAbsolute ? "0.00;0.00;0.00" : "+0.00;-0.00;+0.00";
		}

		private static string GetFormatInches(bool isAbsolute)
		{
			return isAbsolute ? "0.000;0.000;0.000" : "+0.000;-0.000;+0.000";
		}

		/// <summary>
		/// evaluationDelta is subtracted only for the check; the stored difference keeps the raw
		/// value. With tolerances -1 and 1, difference 1.2 and delta 0.5, the check sees 0.7 and
		/// gives NoError. Values equal to a limit pass.
		/// </summary>
		public void SetDifferenceInMillimeter(double differenceInMillimeter, double evaluationDelta = 0)
		{
			DifferenceInMillimeter = differenceInMillimeter;
			var evalDiff = differenceInMillimeter - evaluationDelta;
			if (evalDiff < m_LeftTolerance_mm || evalDiff > m_RightTolerance_mm)
			{
				MeasurementError = MeasurementFailure.ToleranceExceeded;
			}
			else
			{
				MeasurementError = MeasurementFailure.NoError;
			}
		}
		public string ToDisplayString(bool isAbsolute = false)
		{
			return ToDisplayString(Succeeded, MeasurementError, DifferenceInMillimeter, m_Metric, isAbsolute);
		}
		public void CreateCsvString(int zoneId, bool isAbsolute = false)
		{
			string format = m_Metric ? GetFormatMetric(isAbsolute) : GetFormatInches(isAbsolute);
			double difference = m_Metric ? DifferenceInMillimeter : DifferenceInMillimeter / 25.4;
			// The error is written as a two-digit code and the number in the invariant culture.
			// For example, zone 3, code 5 and 0.12 mm give "3;05;+0.12".
			CsvString = $"{zoneId};{((int)MeasurementError).ToString("00")};{difference.ToString(format, CultureInfo.InvariantCulture)}";
		}

		/// <summary>
		/// After Clear the result reads as succeeded with a NaN difference, unlike a new instance,
		/// which starts as not yet performed.
		/// </summary>
		internal void Clear()
		{
			CsvString = string.Empty;
			DifferenceInMillimeter = double.NaN;
			MeasurementError = MeasurementFailure.NoError;
			m_ROIs.Clear();
		}
	}
}
