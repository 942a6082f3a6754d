/*
 * Collects the results of each inspection feature for one repeat, together with a list of defect
 * areas. SetZoneResults is called once per feature and picks the target from the name of the enum
 * type argument. It stores the result array, zone count and defect mask, sets a defect type flag
 * and adds areas for defective results. The small generic classes hold the per-feature data behind
 * the contract interfaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Features;
using TubeContracts.Inspection.Features.Barcode;
using TubeContracts.Inspection.Features.DeltaE;
using TubeContracts.Inspection.Features.Measurement;
using TubeContracts.Inspection.Features.OCR;
using TubeContracts.Inspection.VariableData;

using TubeRecorder.DefectFile;

namespace TubeScan.Inspection
{
	public class FeatureInspectionResults : IFeatureInspectionResults
	{
		#region Members

		public IMeasurementResults Measurement { get; } = new MeasurementResults();
		public IOCRInspectionResults OCR { get; } = new OCRInspectionResults();
		public IBarcodeInspectionResults Barcode { get; } = new BarcodeInspectionResults();
		public IDeltaEInspectionResults DeltaE { get; } = new DeltaEInspectionResults();
		/// <summary>
		/// OR-accumulated across SetZoneResults calls. A flag marks that the feature reported,
		/// whether or not any result is defective.
		/// </summary>
		public InspectionDefectType DefectTypes { get; set; }
		#endregion Members

		/// <summary>
		/// Grows with every SetZoneResults call and is emptied only by ClearDefectAreas.
		/// </summary>
		private List<DefectAreaHeaderV3> m_DefectAreas = new List<DefectAreaHeaderV3>();
		public IEnumerable DefectAreas => m_DefectAreas;

		public void SetZoneResults<T>(object result, int zoneCount, FlagedMasks<T> defectMask)
			where T : Enum
		{
			// The switch depends on the exact enum type name, so renaming one of these enums ends
			// up in the default case and throws.
			var type = typeof (T).Name;

			switch (type)
			{
				case "BarcodeDetectionErrorId":
					Barcode.Results = result as IBarcodeInspectionResult[];
					Barcode.ActiveZones = zoneCount;
					Barcode.DefectMask = defectMask as FlagedMasks<BarcodeDetectionErrorId>;
					DefectTypes |= InspectionDefectType.Barcode;
					for (var i = 0; i < Barcode.Results.Length; i++)
					{
						var res = Barcode.Results[i];
						// Only results that are viewable variable data and flagged as defects add
						// an area.
						if (res is IViewableVariableDataInspectionResult viewRes)
						{
							if (viewRes.IsDefect)
							{
								m_DefectAreas.Add(new DefectAreaHeaderV3(res.InspectedRect, viewRes));
							}
						}
					}
					break;
				case "DeltaEDefectType":
					// DeltaE results are flagged as Measurement, not as a DeltaE type.
					DefectTypes |= InspectionDefectType.Measurement;
					DeltaE.Results = result as IDeltaEInspectionResult[];
					DeltaE.DefectMask = defectMask as FlagedMasks<DeltaEDefectType>;
					DeltaE.ActiveZones = zoneCount;
					for (var i = 0; i < DeltaE.Results.Length; i++)
					{
						var res = DeltaE.Results[i];
						if (res is IViewableVariableDataInspectionResult viewRes)
						{
							if (viewRes.IsDefect)
							{
								m_DefectAreas.Add(new DefectAreaHeaderV3(res.InspectedRect, viewRes));
							}
						}
					}
					break;
				case "NumberRecognitionErrorId":
					OCR.Results = result as INumberRecognitionResult[];
					OCR.ActiveZones = zoneCount;
					OCR.DefectMask = defectMask as FlagedMasks<NumberRecognitionErrorId>;
					DefectTypes |= InspectionDefectType.NumberRecognition;
					for (var i = 0; i < OCR.Results.Length; i++)
					{
						var res = OCR.Results[i];
						if (res is IViewableVariableDataInspectionResult viewRes)
						{
							if (viewRes.IsDefect)
							{
								m_DefectAreas.Add(new DefectAreaHeaderV3(res.InspectedRect, viewRes));
							}
						}
					}
					break;
				case "MeasurementFailure":
					Measurement.Results = result as IMeasurementResult[];
					Measurement.ActiveZones = zoneCount;
					Measurement.DefectMask = defectMask as FlagedMasks<MeasurementFailure>;
					// Measurement failures set the DistanceMonitoring flag.
					// FeatureControl.TryGetSignalTypesFromDefect raises no signal for that flag.
					DefectTypes |= InspectionDefectType.DistanceMonitoring;
					for (var i = 0; i < Measurement.Results.Length; i++)
					{
						var res = Measurement.Results[i];
						// A failed measurement adds one area per inspected rectangle, so two
						// rectangles give two entries.
						if (res.Failed)
						{
							foreach (var rect in res.InspectedRects)
							{
								m_DefectAreas.Add(new DefectAreaHeaderV3(rect, res));
							}
						}
					}
					break;
				default:
					throw new NotImplementedException($"Result type '{typeof(T).Name}' is not supported.");
			}
		}
		public void ClearDefectAreas()
		{
			m_DefectAreas.Clear();
		}
	}

	public abstract class FeatureInspectionResultBase<T> : IFeatureInspectionResultBase<T> 
		where T : Enum
	{
		/// <summary>
		/// The mask starts as Empty and the zone count as 0 until SetZoneResults sets them.
		/// </summary>
		public FlagedMasks<T> DefectMask { get; set; } = FlagedMasks<T>.Empty;
		public int ActiveZones { get; set; } = 0;
	}

	public class DeltaEInspectionResults : FeatureInspectionResultBase<DeltaEDefectType>, IDeltaEInspectionResults
	{
		/// <summary>
		/// Stays null until SetZoneResults stores the DeltaE array.
		/// </summary>
		public IDeltaEInspectionResult[] Results { get; set; }
	}

	public class BarcodeInspectionResults : FeatureInspectionResultBase<BarcodeDetectionErrorId>, IBarcodeInspectionResults
	{
		public IBarcodeInspectionResult[] Results { get; set; }
	}

	public class OCRInspectionResults : FeatureInspectionResultBase<NumberRecognitionErrorId>, IOCRInspectionResults
	{
		public INumberRecognitionResult[] Results { get; set; }
	}

	public class MeasurementResults : FeatureInspectionResultBase<MeasurementFailure>, IMeasurementResults
	{
		/// <summary>
		/// Stays null until SetZoneResults stores the measurement array.
		/// </summary>
		public IMeasurementResult[] Results { get; set; }
	}

}
