/*
 * Holds the configuration and latest outcome of one distance measurement zone. It is serialized as
 * XML except for the members marked XmlIgnore. It holds the reticles that define the zone's ROIs,
 * the tolerances, the edge and icon parameters, and the processing method, whose changes are
 * announced through ProcessingMethodChangedAction. Results arrive through SetResult and leave
 * through GetResult, which reports a failure once even if passing results follow it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Brilato.Core.GrayValueProfile;
using TubeContracts.Enums;
using TubeContracts.Inspection.Features.Measurement;

namespace Brilato.Core.DistanceMonitoring
{
	public class MeasurementData : IMeasurementData, IShapeData
	{
		public GrayValueProfileEvaluationMode EvaluationMode { get; set; } = GrayValueProfileEvaluationMode.Basic;
		public double IconBasedRegistrationHorizontalSearchSizeInMillimeter { get; set; } = 2d;
		public double IconBasedRegistrationVerticalSearchSizeInMillimeter { get; set; } = 2d;
		public int EdgeThreshold { get; set; } = 10;
		public double IconBasedMinimumRegistrationQualityPercentage { get; set; } = 0.1;

		private string displayResult;
		private string displayResultLastDefect;
		private DistanceMonitoringProcessingMethod processingMethod;
		public MeasurementData()
		{
			NegativeToleranceInMillimeter = -1d;
			PositiveToleranceInMillimeter = 1d;
		}
		[XmlIgnore]
		public Action<DistanceMonitoringProcessingMethod> ProcessingMethodChangedAction { get; set; }
		public int ParentId { get; set; }
		public int Id { get; set; }
		public MeasurementOrientation Orientation { get; set; }
		public bool IsVertical { get { return Orientation == MeasurementOrientation.Vertical; } }
		public bool IsMultiZone { get { return ParentId > 0; } }

		public DistanceMonitoringProcessingMethod ProcessingMethod
		{
			get
			{
				return processingMethod;
			}
			set
			{
				// The callback fires only on a real change, so assigning the current value again
				// does nothing.
				bool changed = processingMethod != value;
				processingMethod = value;
				if (changed)
				{
					ProcessingMethodChangedAction?.Invoke(processingMethod);
				}
			}
		}
		[XmlIgnore]
		public IList<IReticleData> ReticlesGeneric // Wraps the List<ReticleData> type for generic list use
		{
			get
			{
				List<IReticleData> list = new List<IReticleData>();
				foreach (var element in Reticles)
				{
					list.Add(element);
				}
				return list;
			}
		}
		public List<ReticleData> Reticles { get; set; }
		public double NegativeToleranceInMillimeter { get; set; }
		public double PositiveToleranceInMillimeter { get; set; }
		[XmlIgnore]
		public bool Failed { get; private set; }
		[XmlIgnore]
		public bool ReferenceFailed { get; set; }
		public int IconBasedRegistrationSearchSizeXInPixel(double resolution)
		{
			// For example, 2 mm at 0.05 mm per pixel gives 40 pixels. Math.Round rounds midpoints
			// to even, so 2.5 becomes 2.
			return (int)Math.Round(IconBasedRegistrationHorizontalSearchSizeInMillimeter / resolution);
		}
		public int IconBasedRegistrationSearchSizeYInPixel(double resolution)
		{
			return (int)Math.Round(IconBasedRegistrationVerticalSearchSizeInMillimeter / resolution);
		}
		/// <summary>
		/// When the first reticle sits where the second is expected, it is moved to the end; with
		/// two reticles this swaps them.
		/// </summary>
		public void VerifyReticleOrder(System.Drawing.Point locationOfSecond)
		{
			if (Reticles[0].Location == locationOfSecond)
			{
				// Exchange reticle order in case of wrong order because measurements depends on coordinates
				ReticleData bak = Reticles[0];
				Reticles.RemoveAt(0);
				Reticles.Add(bak);
			}
		}
		/// <summary>
		/// Keeps the text of the latest failure until GetResult reads it.
		/// </summary>
		public void SetResult(bool failed, string displayResult)
		{
			this.Failed = failed;
			this.displayResult = displayResult;
			if (failed)
			{
				this.displayResultLastDefect = displayResult;
			}
		}
		/// <summary>
		/// Returns a pending failure text once, sets hasDefectSinceLastRead and clears the pending
		/// text. Otherwise it returns the latest display text.
		/// </summary>
		public string GetResult(out bool hasDefectSinceLastRead)
		{
			hasDefectSinceLastRead = false;
			if (!string.IsNullOrEmpty(this.displayResultLastDefect))
			{
				hasDefectSinceLastRead = true;
				string result = this.displayResultLastDefect;
				this.displayResultLastDefect = null;
				return result;
			}
			return this.displayResult;
		}
		/// <summary>
		/// Deep-copies the reticles. ProcessingMethodChangedAction is not copied and stays null, so
		/// the clone notifies no zone. Failed is copied through its private setter.
		/// </summary>
		public MeasurementData Clone()
		{
			MeasurementData clone = new MeasurementData()
			{
				EdgeThreshold = this.EdgeThreshold,
				EvaluationMode = this.EvaluationMode,
				Failed = Failed,
				IconBasedMinimumRegistrationQualityPercentage = IconBasedMinimumRegistrationQualityPercentage,
				IconBasedRegistrationHorizontalSearchSizeInMillimeter = IconBasedRegistrationHorizontalSearchSizeInMillimeter,
				IconBasedRegistrationVerticalSearchSizeInMillimeter = IconBasedRegistrationVerticalSearchSizeInMillimeter,
				Id = Id,
				PositiveToleranceInMillimeter = PositiveToleranceInMillimeter,
				NegativeToleranceInMillimeter = NegativeToleranceInMillimeter,
				Orientation = Orientation,
				ParentId = ParentId,
				ProcessingMethod = ProcessingMethod,
				ReferenceFailed = ReferenceFailed,
				Reticles = new List<ReticleData>()
			};
			Reticles?.ForEach(r => clone.Reticles.Add(r.Clone()));
			return clone;
		}
	}
}
