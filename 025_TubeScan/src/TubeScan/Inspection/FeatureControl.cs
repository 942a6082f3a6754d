/*
 * Routes machine and UI events, and each per-repeat inspection, to distance monitoring and three
 * feature services: DeltaE, barcode and number recognition. The services and settings are fetched
 * from the service registry when the object is created. Lifecycle calls go to the services in list
 * order, and most of them also go to the DistanceMonitoringHandler. Inspect runs each active
 * feature under its own timing measure and gathers the results into one FeatureInspectionResults
 * on the InspectionResult. It may also queue a signal for the affected lanes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Buffers;
using TubeContracts.Inspection.Features;
using TubeContracts.IO;

using Brilato.Core;

using JalbeNix;
using JalbeNix.DeltaE;
using JalbeNix.NumberRecognition;
using JalbeNix.InspectionFeatureLogic;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using JalbeNix.Signaling.Interface;

using PerformanceMonitoring;

using TubeSystem.Workflow;
using IWebViewingSettings = Brilato.Core.IWebViewingSettings;

using ServiceRegistry = JalbeNix.ServiceRegistry;

namespace TubeScan.Inspection
{
	#region FeatureControllClasses -----------------------------------------------------------------------------------------

	internal class FeatureControl
	{
		private readonly IGlobalInspectionFeatureSettings m_GlobalSettings = ServiceRegistry.ServiceExtensions.Settings[SettingsType.INSPECTION_FEATURE_GLOBAL] as IGlobalInspectionFeatureSettings;

		private readonly IStorageService m_StorageService = ServiceRegistry.ServiceExtensions.Services[ServiceType.UI_STORAGE_SERVICE] as IStorageService;
		private readonly ISignalQueue m_SignalQueue = ServiceRegistry.ServiceExtensions.Services[ServiceType.SIGNAL_QUEUE] as ISignalQueue;
		private readonly IOrderService m_OrderService = ServiceRegistry.ServiceExtensions.Services[ServiceType.ORDER_SERVICE] as IOrderService;
		private readonly IQLinkProductionService m_QLinkProduction = ServiceRegistry.ServiceExtensions.Services[ServiceType.QLINK_PRODUCTION_SERVICE] as IQLinkProductionService;

		private static IPerformanceMonitoringService PerfMonService =>
			ServiceRegistry.ServiceExtensions.Services[ServiceType.PERFORMANCE_MONITORING_PARENT] as IPerformanceMonitoringService;

		private readonly IMeasure m_distanceProcessing;
		private readonly IMeasure m_deltaEProcessing;
		private readonly IMeasure m_barcodeProcessing;
		private readonly IMeasure m_numberingProcessing;

		private readonly DeltaEService m_deltaEService;
		private readonly BarcodeService m_barcodeService;
		private readonly NumberRecognitionService m_numberRecognitionEService;

		private readonly List<InspectionFeatureService> m_services;

		/// <summary>
		/// Evaluated on every access, so a job load or a change in production state takes effect
		/// without a reset.
		/// </summary>
		public bool DoWriteCsvResults => m_GlobalSettings.StoreCsvResultsForDefaultJob ||
					m_QLinkProduction.IsInProduction ||
					m_StorageService.JobIsLoaded;

		public DistanceMonitoringHandler DistanceMonitoring { get; private set; }

		#region Construction

		public FeatureControl(TubeScanMain tubeScan)
		{
			// Each measure records time in µs, using a factor of 1e+6, under the "Inspection
			// Overall Processing" group.
			m_distanceProcessing = PerfMonService.GetMeasure(MeasureType.Time, "Distance Processing", "µs", 1e+6, null, "Inspection Overall Processing");
			m_deltaEProcessing = PerfMonService.GetMeasure(MeasureType.Time, "DeltaE Processing", "µs", 1e+6, null, "Inspection Overall Processing");
			m_barcodeProcessing = PerfMonService.GetMeasure(MeasureType.Time, "Barcode Processing", "µs", 1e+6, null, "Inspection Overall Processing");
			m_numberingProcessing = PerfMonService.GetMeasure(MeasureType.Time, "Numbering Processing", "µs", 1e+6, null, "Inspection Overall Processing");

			// Cast with "as", so the fields stay null if the registry returns another
			// implementation.
			m_deltaEService = ServiceAccess.DeltaEService as DeltaEService;
			m_barcodeService = ServiceAccess.BarcodeService as BarcodeService;
			m_numberRecognitionEService = ServiceAccess.NumberRecognitionService as NumberRecognitionService;

			// Distance monitoring is not in this list, so each fan-out method below has to call it
			// separately when it needs it.
			m_services = new List<InspectionFeatureService> {m_deltaEService, m_barcodeService, m_numberRecognitionEService};
			DistanceMonitoring = new DistanceMonitoringHandler(tubeScan);
		}

		#endregion Construction

		#region EventHandling

		private static IJobService JobService => ServiceRegistry.ServiceExtensions.Services[ServiceType.JOB_SERVICE] as IJobService;

		public void OnActivateInspection(Form owner, Action refreshMeasurementDataAction, bool keepWindowState)
		{
			// The results windows are always set active first, so freezing them starts from the
			// active state.
			SetResultWindowState(ResultWindowState.active);
			if (keepWindowState)	// Den neuen Status auch direkt wieder auf eingefroren stellen.
			{
				SetResultWindowState(ResultWindowState.frozen);
			}

			// Distance monitoring receives the inverted flag, that is, whether CSV writing is
			// turned off.
			DistanceMonitoring.OnActivateInspection(owner, refreshMeasurementDataAction, !DoWriteCsvResults, keepWindowState);

			m_services.ForEach(s =>
				{
					s.OnActivateInspection(DoWriteCsvResults);
				});

			// When CSV results are not wanted, files left from earlier runs are removed for every
			// feature, including distance monitoring.
			if (!DoWriteCsvResults)
			{
				m_services.ForEach(s => s.RemoveCsvFile());
				DistanceMonitoring.RemoveCsvFile();
			}
		}

		public void OnDeactivateInspection()
		{
			SetResultWindowState(ResultWindowState.closed);
			DistanceMonitoring.OnDeactivateInspection();
			// Deactivation also ends any offline processing, through the same path as StopOffline.
			StopOffline();
		}

		public void SetResultWindowState(ResultWindowState state)
		{
			m_services.ForEach(s => s.SetResultWindowState(state));
		}

		public void OnMachineStopped()
		{
			m_services.ForEach(s => s.OnRepeatSequenceDiscontinued());
		}

		public void OnAfterMainWindowShown()
		{
			m_services.ForEach(s =>
				{
					// Each service is hooked to job-load completion before its UI starts. Every
					// call of this method adds another subscription.
					JobService.JobLoadFinished += s.OnJobLoadFinished;
					s.StartUI();
				});
		}

		public void OnNewRoll()
		{
			m_services.ForEach(s => s.OnNewRoll());
			DistanceMonitoring.OnNewRoll();
		}

		public void OnRefreshVDPDebugImageSaver()
		{
			m_services.ForEach(s => s.RefreshDebugImageSaver());
		}

		public void OnNewReferenceImage(Bitmap reference)
		{
			m_services.ForEach(s => s.OnNewReferenceImage(reference));
		}

		public void CleanUpCsvResults()
		{
			m_services.ForEach(s => s.CleanUpCsvDirectory());
			DistanceMonitoring.CleanUpCsvDirectory();
		}

		public void ClearAllZones()
		{
			m_services.ForEach(s => s.ClearAllZones());
		}

		public void StopOffline()
		{
			DistanceMonitoring.StopOffline();
			m_services.ForEach(s => s.StopOffline());
		}

		public bool HasActiveZones()
		{
			// The result is true when distance monitoring or any one service reports active.
			var active = DistanceMonitoring.IsActive;
			m_services.ForEach(s =>
				{
					active |= s.IsActive;
				});

			return active;
		}

		#endregion EventHandling

		#region Inspection

		public void Inspect(IExclusiveNativeSnapshotBuffer liveImage, int repeatIndex, int registrationX,
							IRepeatSettings settings, InspectionResult inspectionResult)
		{
			// Returns before the settings lookup, so an idle repeat costs only these four checks
			// and inspectionResult.Features stays as it was.
			if (!DistanceMonitoring.IsActive && !m_deltaEService.IsActive && !m_barcodeService.IsActive && !m_numberRecognitionEService.IsActive)
			{
				return;
			}

			// Alles was nicht mit der Inspection unmittelbar zusammen hängt
			var stripe = settings[SettingsType.Scan_Mode] as IScanModeInspectionSetting;
			var webSettings = settings[SettingsType.SC_VIEWING_WEB] as IWebViewingSettings;

			// holt alle InspectionResults von allen Features zusammen
			var fir = new FeatureInspectionResults();

			// Read once, then passed to all three pixel-based features.
			var unusedPixels = stripe.StripeWidthTotalNumberOfUnusedPixels;
			// A print defect already found in this repeat is passed to every feature and also
			// blocks the feature signal below.
			var hasDefects = inspectionResult.DefectType.HasFlag(InspectionDefectType.Print);

			if (DistanceMonitoring.IsActive)
			{
				m_distanceProcessing.StartMeasure();
				// Every feature writes into the same fir object, which is attached to the result
				// only after all of them have run.
				DistanceMonitoring.Inspect(settings, liveImage, repeatIndex, registrationX, hasDefects, fir);
				m_distanceProcessing.StopMeasure();
			}

			if (m_deltaEService.IsActive)
			{
				m_deltaEProcessing.StartMeasure();
				// DeltaE, barcode and number recognition all get the raw buffer pointer together
				// with its used size, top line and circular row mask. Only barcode and number
				// recognition also get the current roll ticket.
				m_deltaEService.Inspect(liveImage.MemoryPtr, repeatIndex, registrationX,
						webSettings.RotateLiveImage, unusedPixels,
						new Size(liveImage.ColumnsInUse, liveImage.RowsInUse),
						liveImage.TopLine, liveImage.CircularRowsMask,
						fir, hasDefects);

				m_deltaEProcessing.StopMeasure();
			}

			if (m_barcodeService.IsActive)
			{
				m_barcodeProcessing.StartMeasure();
				m_barcodeService.Inspect(liveImage.MemoryPtr, repeatIndex, m_OrderService.CurrentRollTicket, registrationX,
						webSettings.RotateLiveImage, unusedPixels,
						new Size(liveImage.ColumnsInUse, liveImage.RowsInUse),
						liveImage.TopLine, liveImage.CircularRowsMask,
						fir, hasDefects);
				m_barcodeProcessing.StopMeasure();
			}

			if (m_numberRecognitionEService.IsActive)
			{
				m_numberingProcessing.StartMeasure();
				m_numberRecognitionEService.Inspect(liveImage.MemoryPtr, repeatIndex, m_OrderService.CurrentRollTicket, registrationX,
						webSettings.RotateLiveImage, unusedPixels,
						new Size(liveImage.ColumnsInUse, liveImage.RowsInUse),
						liveImage.TopLine, liveImage.CircularRowsMask,
						fir, hasDefects);
				m_numberingProcessing.StopMeasure();
			}

			inspectionResult.Features = fir;

			// Signal will be triggerd only if an actual fault is detected
			if (hasDefects == false && TryGetSignalTypesFromDefect(inspectionResult.DefectType, out var signalTypes))
			{
				var signal = m_SignalQueue.CreateSignal(repeatIndex, 1, signalTypes);
				// The signal covers only the lanes that the defect matrix marks for any feature.
				signal.LaneMask = inspectionResult.DefectMatrix.GetDefectMask(ImageDefectMatrixFilter.ANYFEATURE).LaneMask;
				m_SignalQueue.Add(signal);
			}
		}

		/// <summary>
		/// Converts inspection defect flags to signal flags. Barcode, Measurement and
		/// NumberRecognition are combined with OR. For example, Barcode|Measurement gives
		/// Barcode|Measurement and returns true.
		/// </summary>
		internal static bool TryGetSignalTypesFromDefect(InspectionDefectType types, out SignalTypes signalTypes)
		{
			signalTypes = SignalTypes.Unknown;
			// Checked first, so any mix that includes DistanceMonitoring, such as
			// Barcode|DistanceMonitoring, returns false with Unknown.
			if (types.HasFlag(InspectionDefectType.DistanceMonitoring))
			{
				// No signal handling for distance monitoring defects
				return false;
			}

			if (types.HasFlag(InspectionDefectType.Barcode))
			{
				signalTypes |= SignalTypes.Barcode;
			}

			if (types.HasFlag(InspectionDefectType.Measurement))
			{
				signalTypes |= SignalTypes.Measurement;
			}

			if (types.HasFlag(InspectionDefectType.NumberRecognition))
			{
				signalTypes |= SignalTypes.NumberRecognition;
			}

			// True only when at least one flag raised the value above Unknown.
			return signalTypes > SignalTypes.Unknown;
		}

		#endregion Inspection
	}

	#endregion FeatureControllClasses --------------------------------------------------------------------------------------
}
