/*
 * Reloads the current job. It can first replace the production data, then updates obsolete
 * settings, loads the settings, resizes the main image memory, and resets statistics, camera info
 * and net counters. Last, it starts a new roll ticket unless the calibration tool called it.
 * Memory sizing and the LED side flag run after StorageService.Load and read from the settings.
 * Services are looked up in the shared registry on each access.
 */
using TubeRecorder;
using System.Linq;
using TubeSystem.Workflow;
using TubeSystem.Workflow.NetCounters;
using NLog;
using static JalbeNix.ServiceRegistry.ServiceExtensions;
using AuxiliaryFunctions;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeContracts.Infrastructure;
using TubeContracts.IO;
using TubeInterop;
using Brilato.Core.InspectionConfig;

namespace Brilato.Core
{
	public static class Core
	{
		private static NLog.Logger log = LogManager.GetCurrentClassLogger();

		public static void ReInitFromDirectory(bool aCreateProductionData, bool calledFromCalibTool = false)
		{
			var directory = StorageService.CurrentJobDirectory;
			log.Info("Loading job '{0}' from directory '{1}'", StorageService.CurrentJobName, directory);
			if (aCreateProductionData)
			{
				// The old production data is disposed and the defect file service closed before
				// the new instances are created.
				Termination.SafeDispose(ref tsProductionData.Instance);

				// Close defect file service
				if (JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.IFilesService] is DefectFileService defectFileService)
					defectFileService.Close();

				// Create new production data
				Termination.SafeDispose(ref tsTCProductionData.Instance);
				tsProductionData.Instance = new tsProductionData();
				// tsTCProductionData is built on the new tsProductionData, so it must be created
				// second.
				tsTCProductionData.Instance = new tsTCProductionData(tsProductionData.Instance);
				// Its zone processing (zone editing, auto matrix, the fine inspection's zones); the contours the
				// user draws are found in the mask colour, the default its constructor names.
				var zoneProcessingSettings = Settings[SettingsType.ZoneProcessing] as ZoneProcessingSettings;
				tsProductionData.Instance.ZoneProcessing = new nqZoneProcessing(new System.Collections.Generic.List<System.Drawing.Color> { zoneProcessingSettings.MaskColor }, zoneProcessingSettings.MaskColor);

				if (Vision.Instance != null)
				{
					Vision.Instance.SetLedsParams(true);
					Vision.Instance.InitializeIlluminationOnFpga();
				}
			}
			else
			{
                // Without new production data, only the queued trigger positions are cleared and
                // the existing instances are kept.
                TubeTraverse.ConcurrentQueueExtensions.Clear(tsTCProductionData.Instance.TriggerAbsolutePositions_lines);
			}
			// Settings changed by the obsolete-setting handlers are saved before the fresh load.
			if (HandleObsoleteSettings(directory))
				StorageService.Save();
			// load user & system settings
			StorageService.Load();
			ReinitMainMemory();
			// update ScanDefect logic
			if (tsTCProductionData.Instance != null)
			{
				var values = ScanModeInspectionSettings.TraversingCameraSyncLedOffsetX;
				// The LED code counts as on the left when the first sync LED offset is smaller
				// than the fourth.
				tsTCProductionData.Instance.IsLedCodeOnLeftSide = values[0] < values[3];
			}

			// new statistics
			var statisticsService = JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.Statistics] as IStatisticsService;
			// The as-casts give null when the service is not of the expected interface, and the
			// null-conditional call then skips the reset.
			statisticsService?.Reset();

			var camInfoService = JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.ICameraInfoService] as ICameraInfoService;
			camInfoService?.Reset();

			// reset counters
			((LaneNetCountersSupport) WebNetCountersSupport.CommunicationInstance).Clear();

			// The calibration tool stops here, so it gets no new roll ticket.
			if (calledFromCalibTool) 
				return;

			s_OrderService.GenerateNewRollTicket();
		}

		/// <summary>
		/// Sizes the main image memory (tsMemory.Instance) from the loaded settings: the used stripe width,
		/// the longest repeat, the stripe cameras and their sensor, the longest traversing camera distance
		/// and the traversing images. It only grows; see tsMemory.ReinitMainMemory.
		/// </summary>
		public static void ReinitMainMemory()
		{
			var stripeCamera = (StripeCameraSettings)Settings[SettingsType.StripeCamera];
			tsMemory.ReinitMainMemory(ScanModeInspectionSettings.AlignedStripeWidthTotalNumberOfUsedPixels,
				((IRollSettings)Settings[SettingsType.Roll]).MaxCameraRepeatHeight_lines,
				((IHardwareSettings)Settings[SettingsType.Hardware]).NumberOfStripeCamerasExpected,
				stripeCamera.StripeCameraSensorWidthPX, stripeCamera.StripeCameraSensorHeightPX,
				((IImageAcquisitionSettings)Settings[SettingsType.ImageAcquisition]).TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines,
				((TubeContracts.Configuration.EagleView.IEagleViewCameraImage)Settings[SettingsType.EagleView]).NumberOfTubeScanImageBuffers);
		}

		private static bool HandleObsoleteSettings(string folderName)
		{
			// The non-short-circuit | makes every handler run even after an earlier one reports a
			// change, and the result is true if any of them did.
			return nqSystemSettings.HandleObsoleteSettings()
				| nqIlluminationSettings.HandleObsolete(folderName)
				| nqUserSettings.RemoveObsoleteSettings(folderName)
				| WebViewingSystemSettings.HandleObsolete()
				| SelectedWebViewingSettings.HandleObsolete(folderName);
		}

		private static Brilato.Core.InspectionConfig.ScanModeInspectionSettings ScanModeInspectionSettings => 
			Settings[SettingsType.ScanMode] as Brilato.Core.InspectionConfig.ScanModeInspectionSettings;

		/// <summary>
		/// Looked up in the registry on every access, not cached.
		/// </summary>
		private static IStorageService StorageService => JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.Storage] as IStorageService;

		private static IOrderService s_OrderService => JalbeNix.ServiceRegistry.ServiceExtensions.Services[ServiceType.Order] as IOrderService;
	}
}
