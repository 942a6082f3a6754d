/*
 * Migrates a legacy user-settings file into the newer per-area settings objects.
 * RemoveObsoleteSettings loads the file into an nqUserSettings instance whose fields are all
 * nullable or references, so null marks a value that is absent or already moved. RemoveObsolete
 * then asks the settings service for each area by type. For each area that resolves, it copies
 * every non-null legacy field into it and nulls that field; fields of areas that don't resolve
 * stay in place. Back in RemoveObsoleteSettings, reflection over the remaining fields decides
 * whether the file is deleted, rewritten with the leftovers, or left untouched.
 */
using AuxiliaryFunctions.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TubeContracts.Structs;

namespace Brilato.Core
{
	/// <summary>
	/// Holds the legacy settings exactly as read from the old file. A null field means there is
	/// nothing to migrate for it. RemoveObsolete nulls each field once its value has been handed
	/// on, and the Obsolete text on each field names the area it belongs to now.
	/// </summary>
	public class nqUserSettings
	{
		/// <summary>
		/// Copied to the IOControl area's OutputSignalsEnabled, not to a property of the same name.
		/// </summary>
		[Obsolete("Moved to IOControlSettings. Use 'SettingType.IOControl' from SettingsService."), DefaultValue(null)]
		public bool? DefectStopEnabled;

		/// <summary>
		/// Copied to the IOControl area's DefectControlForCurrentModeEnabled.
		/// </summary>
		[Obsolete("Moved to IOControlSettings. Use 'SettingType.IOControl' from SettingsService."), DefaultValue(null)]
		public bool? UseDefectSignalControl;

		/// <summary>
		/// Copied to the IOControl area's RewinderControlForCurrentModeEnabled.
		/// </summary>
		[Obsolete("Moved to IOControlSettings. Use 'SettingType.IOControl' from SettingsService."), DefaultValue(null)]
		public bool? UseRewinderControl;

		/// <summary>
		/// Copied to the IOControl area's AlarmControlEnabled.
		/// </summary>
		[Obsolete("Moved to IOControlSettings. Use 'SettingType.IOControl' from SettingsService."), DefaultValue(null)]
		public bool? UseDefectSignalForAlarm;

		/// <summary>
		/// Copied to the roll counter area's ShowImages.
		/// </summary>
		[Obsolete("Moved to RollCounterSettings. Use 'SettingType.RollCounter' from SettingsService."), DefaultValue(null)]
		public bool? UseLabelCountInsteadOfRepeatCount;

		/// <summary>
		/// Copied to the roll counter area's ShowLength.
		/// </summary>
		[Obsolete("Moved to RollCounterSettings. Use 'SettingType.RollCounter' from SettingsService."), DefaultValue(null)]
		public bool? ShowLengthInsteadOfRepeatCount;

		/// <summary>
		/// Copied to the roll counter area's CountGood.
		/// </summary>
		[Obsolete("Moved to RollCounterSettings. Use 'SettingType.RollCounter' from SettingsService."), DefaultValue(null)]
		public bool? ShowGoodCounterInsteadOfDefectiveCounter;

		/// <summary>
		/// Copied to the roll counter area's CountNotInspectedAsDefect.
		/// </summary>
		[Obsolete("Moved to RollCounterSettings. Use 'SettingType.RollCounter' from SettingsService."), DefaultValue(null)]
		public bool? CountLabelsAsBadWhenInspectionIsOff;

		[Obsolete("Moved to RollSettings. Use 'SettingType.Roll' from SettingsService."), DefaultValue(null)]
		public int? ImagesPerLane;

		[Obsolete("Moved to RollSettings. Use 'SettingType.Roll' from SettingsService."), DefaultValue(null)]
		public int? NumberOfLanes;

		/// <summary>
		/// Copied to the PdfReport area's AskToCreateAfterReset.
		/// </summary>
		[Obsolete("Moved to PdfReportSettings. Use 'SettingType.PdfReport' from SettingsService."), DefaultValue(null)]
		public bool? AskToCreateAndShowPdfReport;

		[Obsolete("Moved to RollSettings. Use SettingType.Roll from SettingsService."), DefaultValue(null)]
		public double? PhysicalRepeatHeight_mm;

		/// <summary>
		/// Stored as long here, although the Placement target receives an int.
		/// </summary>
		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public long? MaxSpeed_mpmin;

		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public long? DecelTime_s;

		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public int? DefectSignalDuration_stripes;

		/// <summary>
		/// The Placement target is CameraToTarget, without the unit suffix; CameraToDefect_mm below
		/// is handled the same way.
		/// </summary>
		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public long? CameraToTarget_mm;

		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public long? SlowDownDistance_mm;

		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public double? SlowDownSpeed_mpmin;

		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public long? CameraToDefect_mm;

		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public int? HoldBeforeStop_mm;

		[Obsolete("Moved to PlacementSettings. Use SettingType.Placement."), DefaultValue(null)]
		public int? ResumeAfterStart_mm;


		/// <summary>
		/// Assigned as a whole array to HardwareSettings.CameraSerialNumbers.
		/// </summary>
		[Obsolete("Moved to HardwareSettings.CameraSerialNumbers. Use SettingType.Hardware."), DefaultValue(null)]
		public string[] CameraSerialNumberOfCameraIDMinus1;

		[Obsolete("Moved to HardwareSettings.ExpectedCameraCount. Use SettingType.Hardware."), DefaultValue(null)]
		public int? NumberOfCamerasExpected;

		[Obsolete("Moved to HardwareSettings.StripeCameraResolutionMM. Use SettingType.Hardware."), DefaultValue(null)]
		public double? CameraResolution_mm;


		/// <summary>
		/// The Lanes conversion further down also reads the per-camera used pixel widths, after
		/// this array has been moved.
		/// </summary>
		[Obsolete("Moved to StripeCameraSettings.StripeWidthNumberOfUsedPixels Use SettingType.StripeCameraSettings."), DefaultValue(null)]
		public int[] StripeWidthNumberOfUsedPixelsArray;

		[Obsolete("Moved to StripeCameraSettings.LeftPaddings Use SettingType.StripeCameraSettings."), DefaultValue(null)]
		public int[] LeftPaddings;


		[Obsolete("Moved to WebViewingSetting.CurrentSettingsSet Use SettingType.WebViewingJob."), DefaultValue(null)]
		public string WebViewingSettingKeyName;

		/// <summary>
		/// Lane boundaries in live-view window pixels. RemoveObsolete converts them into millimetre
		/// divider positions and does not copy them as they are.
		/// </summary>
		[Obsolete("Moved to LaneService ServiceType.Lanes."), DefaultValue(null)]
		public LANEstruc[] Lanes;


		[Obsolete("Moved to RollSettings.EagleViewTrackingOffsetMM. Use SettingsType.Roll."), DefaultValue(null)]
		public double? LengthOffset_mm;

		[Obsolete("Moved to RollMapSettings.UseDynamicRollMap. Use SettingsType.RollMap."), DefaultValue(null)]
		public bool? UseDynamicRollMap;


		[Obsolete("Moved to RegistrationSettings.RegistrationSampleZoneX. Use SettingsType.Registration."), DefaultValue(null)]
		public int? RegistrationSampleZoneX;

		[Obsolete("Moved to RegistrationSettings.RegistrationSampleZoneY. Use SettingsType.Registration."), DefaultValue(null)]
		public int? RegistrationSampleZoneY;


		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string ColorInspectionSettingKeyName;

		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string LightInspectionSettingKeyName;

		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string DefectInspectionSettingKeyName;
		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string HRColorInspectionSettingKeyName;
		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string HRLightInspectionSettingKeyName;
		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string HRDefectInspectionSettingKeyName;
		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string HRSecondaryDefectInspectionSettingKeyName;
		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string HRMatrixDefectInspectionSettingKeyName;
		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string ScanModeInspectionSettingKeyName;
		[Obsolete("use SelectedSettingsKey within according settings type"), DefaultValue(null)]
		public string SharpenVisualSettingKeyName;

		/// <summary>
		/// Becomes the Cylinders area's SelectedSettingsKey.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public string TraversingCameraSelectedCylinderName;

		/// <summary>
		/// Copied to RegistrationSettings.HistogramWidth.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public int? HistogramW;

		[Obsolete, DefaultValue(null)]
		public float? HRInspectionEdgeDetectionMaxHysteresisThreshold;
		[Obsolete, DefaultValue(null)]
		public float? HRInspectionEdgeDetectionMinHysteresisThreshold;
		[Obsolete, DefaultValue(null)]
		public int? HRInspectionEdgeDetectionGaussianMaskSize;
		[Obsolete, DefaultValue(null)]
		public float? HRInspectionEdgeDetectionSigmaForGaussianKernel;
		[Obsolete, DefaultValue(null)]
		public bool? HRInspectionEdgeDetectionPerformEdgeDilationTwice;
		[Obsolete, DefaultValue(null)]
		public float? HRInspectionEdgeDetectionOtsuThresholdBias;
		[Obsolete, DefaultValue(null)]
		public int? HRInspectionEdgeDetectionOtsuEdgeDilation;

		[Obsolete, DefaultValue(null)]
		public bool? HistogramUseSquaresForX;
		[Obsolete, DefaultValue(null)]
		public bool? HistogramUseSquaresForY;

		[Obsolete, DefaultValue(null)]
		public int? HistoYLimitTop_px;
		[Obsolete, DefaultValue(null)]
		public int? HistoYLimitBottom_px;

		[Obsolete, DefaultValue(null)]
		public bool? EnableRegistrationFineTuning;
		[Obsolete, DefaultValue(null)]
		public double? YTQStartAcceptableTolerance;
		[Obsolete, DefaultValue(null)]
		public int? YTQSwitchCount;
		[Obsolete, DefaultValue(null)]
		public double? YTQMedianAcceptableTolerance;
		[Obsolete, DefaultValue(null)]
		public int? XTQCapacity;
		[Obsolete, DefaultValue(null)]
		public double? XTQStartAcceptableTolerance;
		[Obsolete, DefaultValue(null)]
		public int? XTQSwitchCount;
		[Obsolete, DefaultValue(null)]
		public double? XTQMedianAcceptableTolerance;
		[Obsolete, DefaultValue(null)]
		public bool? DisableXSynchronisation;
		[Obsolete, DefaultValue(null)]
		public bool? DisableYSynchronisation;

		/// <summary>
		/// Multiplied by the hardware stripe camera resolution to give
		/// RegistrationSettings.WebMovementXMax_mm.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public int? WebMovementXMax;

		[Obsolete, DefaultValue(null)]
		public int? TotalRepeatCountStop;
		[Obsolete, DefaultValue(null)]
		public bool? TotalRepeatCountStopEnabled;
		[Obsolete, DefaultValue(null)]
		public bool? GoodCountStopEnabled;
		/// <summary>
		/// Passed to ScanModeInspectionSettings.AssignStripeOffsets rather than assigned to a
		/// property.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public int[] StripeOffsets;

		[Obsolete, DefaultValue(null)]
		public bool? UseCoarseInspection;
		[Obsolete, DefaultValue(null)]
		public bool? UseFineInspection;
		[Obsolete, DefaultValue(null)]
		public bool? EdgeTolerantMode;
		[Obsolete, DefaultValue(null)]
		public int? NumberOfParallelFeedsInAlgorithms;
		/// <summary>
		/// Moved in a separate, later lookup of the Inspection area, not together with the other
		/// inspection flags.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public int? CameraIntersectionExclusionRegionRadius;


		[Obsolete, DefaultValue(null)]
		public int? TraversingCameraCameraMasterGainFactor;

		[Obsolete, DefaultValue(null)]
		public int? TraversingCameraImagePositionCenterX;

		[Obsolete, DefaultValue(null)]
		public string SettingsDlgCode;

		/// <summary>
		/// Moved into the Placement area together with the placement distances and speeds.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public int? DefectRepeatAccumulation;

		/// <summary>
		/// Becomes StripeCameraSettings.NumberOfStripeBuffers.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public int? NoOfStripeBuffers;

		/// <summary>
		/// Becomes StripeCameraSettings.UseWhiteBalance.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public bool? bWhiteBalance;

		[Obsolete, DefaultValue(null)]
		public int? ColorSaturationU;

		[Obsolete, DefaultValue(null)]
		public int? ColorSaturationV;

		[Obsolete, DefaultValue(null)]
		public int? WhiteBalRedAverage;

		[Obsolete, DefaultValue(null)]
		public int? WhiteBalGreenAverage;

		[Obsolete, DefaultValue(null)]
		public int? WhiteBalBlueAverage;

		/// <summary>
		/// RemoveObsolete has no step for this field. RemoveObsoleteSettings ignores it when
		/// deciding whether to delete the file, so a value here goes with the deleted file.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public int? FlashDurationIndex;

		[Obsolete, DefaultValue(null)]
		public long? DefectsAfterGlowTime;

		[Obsolete, DefaultValue(null)]
		public int? DefectBlinkingOnTime;

		[Obsolete, DefaultValue(null)]
		public int? DefectBlinkingOffTime;

		[Obsolete, DefaultValue(null)]
		public bool? FreezeLiveViewDuringDefectsAfterGlowTime;

		[Obsolete, DefaultValue(null)]
		public bool? ManualDefectConfirmation;

		[Obsolete, DefaultValue(null)]
		public int? NumberOfCameraDriverImageBuffersForTraversingCamera;

		[Obsolete, DefaultValue(null)]
		public int? NumberOfTubeScanImageBuffersForTraversingCamera;

		/// <summary>
		/// Passed to ZoneSettings.SetNoInspectionZones. The two lists below go to SetSecondaryZones
		/// and SetMatrixZones.
		/// </summary>
		[Obsolete, DefaultValue(null)]
		public List<nqShape> ExclusionRegions;

		[Obsolete, DefaultValue(null)]
		public List<nqShape> SecondaryInspectionZones;

		[Obsolete, DefaultValue(null)]
		public List<nqShape> MatrixInspectionZones;

		[Obsolete, DefaultValue(null)]
		public string CameraSerialNumberOfTraversingCamera;

		/// <summary>
		/// Migrates the legacy user settings file in the given folder into the settings areas and
		/// then deletes it once no movable legacy value remains. Returns false when no file exists,
		/// otherwise whether at least one legacy value was cleared.
		/// </summary>
		public static bool RemoveObsoleteSettings(string folderName)
        {
			// The deserializer below takes the folder and the file name separately; this combined
			// path is only used for the existence check, the delete and the rewrite.
			var filePath = System.IO.Path.Combine(folderName, Files.DefinitionUserSettingsFileName);
			// A missing file means there is nothing to migrate. The method returns false without
			// touching the settings service.
			if (!System.IO.File.Exists(filePath))
			{
				return false;
			}
			// The current format version constant is used both for reading and for writing the
			// leftovers back, so a rewritten file stays in the same format.
			var userSettings = nqSafeSerializationWrapper.DeserializeFromFile<nqUserSettings>(folderName, Files.DefinitionUserSettingsFileName, Files.DefinitionUserSettingsFileFormatCurrentVersion);
			// hasChanged is true if any field was cleared. This includes fields that were dropped
			// without being copied anywhere.
			var hasChanged = userSettings.RemoveObsolete();
			// The file is deleted only when every legacy value with a target has moved. Otherwise it
			// keeps only the remaining values, so a later call migrates those and not the moved ones again.
			if (typeof(nqUserSettings).GetFields().All(f => f.Name == nameof(FlashDurationIndex) || f.GetValue(userSettings) == null))
			{
				// GetFields() returns the public fields, and every field here is nullable. The
				// check therefore passes only when RemoveObsolete has nulled everything except
				// FlashDurationIndex, which no step migrates.
				System.IO.File.Delete(filePath);
			}
			else if (hasChanged)
			{
				// Reached when some values could not move because their area didn't resolve. Only
				// then is the file rewritten; when nothing moved, it stays exactly as read.
				nqSafeSerializationWrapper.SerializeToFile(userSettings, filePath, Files.DefinitionUserSettingsFileFormatCurrentVersion, "settings", false);
			}
			// The deletion doesn't affect the result. A file holding only FlashDurationIndex, or
			// nothing at all, is deleted and still returns false, because RemoveObsolete cleared
			// no field.
			return hasChanged;
        }

		#region Remove Obsolete Migration
		/// <summary>
		/// Moves each non-null legacy field into the area that the settings service returns for its
		/// SettingsType, nulls the field, and reports whether any field was cleared. Each area is
		/// looked up and matched by type. When the service is absent or an area doesn't match, that
		/// area's fields stay set and are retried on the next call. Blocks run in order, and two
		/// later steps read values that earlier blocks may just have written.
		/// </summary>
		bool RemoveObsolete()
		{
			var hasChanged = false;

			// If the entry isn't an ISettingsService, settingsService is null. Every lookup below
			// uses ?[ ], so no type pattern then matches, no field moves, and the method returns
			// false.
			var settingsService = JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Settings] as JalbeNix.ServiceRegistry.ISettingsService;

			// This block runs before the Lanes conversion, which sums
			// StripeWidthNumberOfUsedPixels. Moving the legacy array first means that sum is taken
			// over the migrated widths.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.StripeCameraSettings] is StripeCameraSettings stripeCameraService)
			{
				if (StripeWidthNumberOfUsedPixelsArray != null)
				{
					stripeCameraService.StripeWidthNumberOfUsedPixels = StripeWidthNumberOfUsedPixelsArray;
					StripeWidthNumberOfUsedPixelsArray = null;
					hasChanged = true;
				}
				if (LeftPaddings != null)
				{
					stripeCameraService.LeftPaddings = LeftPaddings;
					LeftPaddings = null;
					hasChanged = true;
				}
			}

			// Each value is read with .Value only after its null check. An absent legacy value
			// therefore never overwrites what the area already holds, and the same pattern holds
			// in every block below.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.IOControl] is TubeContracts.Configuration.IIOControlSettings ioControlSettings)
			{
				if (UseDefectSignalControl != null)
				{
					ioControlSettings.DefectControlForCurrentModeEnabled = UseDefectSignalControl.Value;
					UseDefectSignalControl = null;
					hasChanged = true;
				}
				if (DefectStopEnabled != null)
				{
					ioControlSettings.OutputSignalsEnabled = DefectStopEnabled.Value;
					DefectStopEnabled = null;
					hasChanged = true;
				}
				if (UseDefectSignalForAlarm != null)
				{
					ioControlSettings.AlarmControlEnabled = UseDefectSignalForAlarm.Value;
					UseDefectSignalForAlarm = null;
					hasChanged = true;
				}
				if (UseRewinderControl != null)
				{
					ioControlSettings.RewinderControlForCurrentModeEnabled = UseRewinderControl.Value;
					UseRewinderControl = null;
					hasChanged = true;
				}
			}

			// A second lookup of the same stripe camera area. The buffer count and the colour and
			// white-balance values move here.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.StripeCameraSettings] is StripeCameraSettings stripeCameraSettings)
			{
				if (NoOfStripeBuffers != null)
				{
					stripeCameraSettings.NumberOfStripeBuffers = NoOfStripeBuffers.Value;
					NoOfStripeBuffers = null;
					hasChanged = true;
				}
				if (bWhiteBalance != null)
				{
					stripeCameraSettings.UseWhiteBalance = bWhiteBalance.Value;
					bWhiteBalance = null;
					hasChanged = true;
				}
				if (ColorSaturationU != null)
				{
					stripeCameraSettings.ColorSaturationU = ColorSaturationU.Value;
					ColorSaturationU = null;
					hasChanged = true;
				}
				if (ColorSaturationV != null)
				{
					stripeCameraSettings.ColorSaturationV = ColorSaturationV.Value;
					ColorSaturationV = null;
					hasChanged = true;
				}
				if (WhiteBalRedAverage != null)
				{
					stripeCameraSettings.WhiteBalRedAverage = WhiteBalRedAverage.Value;
					WhiteBalRedAverage = null;
					hasChanged = true;
				}
				if (WhiteBalGreenAverage != null)
				{
					stripeCameraSettings.WhiteBalGreenAverage = WhiteBalGreenAverage.Value;
					WhiteBalGreenAverage = null;
					hasChanged = true;
				}
				if (WhiteBalBlueAverage != null)
				{
					stripeCameraSettings.WhiteBalBlueAverage = WhiteBalBlueAverage.Value;
					WhiteBalBlueAverage = null;
					hasChanged = true;
				}
			}

			// Three of the four display flags land under different names: label count goes to
			// ShowImages, good counter to CountGood, and bad-when-off to
			// CountNotInspectedAsDefect.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.RollCounter] is TubeContracts.Configuration.IRollCounterSettings rollCounterSettings)
			{
				if (UseLabelCountInsteadOfRepeatCount != null)
				{
					rollCounterSettings.ShowImages = UseLabelCountInsteadOfRepeatCount.Value;
					UseLabelCountInsteadOfRepeatCount = null;
					hasChanged = true;
				}
				if (ShowLengthInsteadOfRepeatCount != null)
				{
					rollCounterSettings.ShowLength = ShowLengthInsteadOfRepeatCount.Value;
					ShowLengthInsteadOfRepeatCount = null;
					hasChanged = true;
				}
				if (ShowGoodCounterInsteadOfDefectiveCounter != null)
				{
					rollCounterSettings.CountGood = ShowGoodCounterInsteadOfDefectiveCounter.Value;
					ShowGoodCounterInsteadOfDefectiveCounter = null;
					hasChanged = true;
				}
				if (CountLabelsAsBadWhenInspectionIsOff != null)
				{
					rollCounterSettings.CountNotInspectedAsDefect = CountLabelsAsBadWhenInspectionIsOff.Value;
					CountLabelsAsBadWhenInspectionIsOff = null;
					hasChanged = true;
				}
				if (TotalRepeatCountStop != null)
				{
					rollCounterSettings.TotalRepeatCountStop = TotalRepeatCountStop.Value;
					TotalRepeatCountStop = null;
					hasChanged = true;
				}
				if (TotalRepeatCountStopEnabled != null)
				{
					rollCounterSettings.TotalRepeatCountStopEnabled = TotalRepeatCountStopEnabled.Value;
					TotalRepeatCountStopEnabled = null;
					hasChanged = true;
				}
				if (GoodCountStopEnabled != null)
				{
					rollCounterSettings.GoodCountStopEnabled = GoodCountStopEnabled.Value;
					GoodCountStopEnabled = null;
					hasChanged = true;
				}
			}

			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Roll] is TubeContracts.Configuration.IRollSettings rollSettings)
			{
				if (ImagesPerLane != null)
				{
					rollSettings.ImagesPerLane = ImagesPerLane.Value;
					ImagesPerLane = null;
					hasChanged = true;
				}
				// NumberOfLanes has no target. It is cleared and counts as a change, but only when
				// the Roll area resolves.
				if (NumberOfLanes != null)
				{
					NumberOfLanes = null;
					hasChanged = true;
				}
				if (PhysicalRepeatHeight_mm != null)
				{
					rollSettings.PhysicalRepeatHeight_mm = PhysicalRepeatHeight_mm.Value;
					PhysicalRepeatHeight_mm = null;
					hasChanged = true;
				}
				// The legacy length offset becomes EagleViewTrackingOffsetMM on the Roll area.
				if (LengthOffset_mm != null)
				{
					rollSettings.EagleViewTrackingOffsetMM = LengthOffset_mm.Value;
					LengthOffset_mm = null;
					hasChanged = true;
				}
			}

			// HasValue is part of the same condition. Without a legacy value nothing is written
			// and hasChanged is left alone.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.PdfReport] is TubeContracts.Configuration.IPdfReportSettings pdfReportSettings && AskToCreateAndShowPdfReport.HasValue)
			{
				pdfReportSettings.AskToCreateAfterReset = AskToCreateAndShowPdfReport.Value;
				AskToCreateAndShowPdfReport = null;
				hasChanged = true;
			}

			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Hardware] is SystemSettings.HardwareSettings hardwareSettings)
			{
				if (CameraSerialNumberOfCameraIDMinus1 != null)
				{
					hardwareSettings.CameraSerialNumbers = CameraSerialNumberOfCameraIDMinus1;
					CameraSerialNumberOfCameraIDMinus1 = null;
					hasChanged = true;
				}
				if (NumberOfCamerasExpected != null)
				{
					hardwareSettings.ExpectedCameraCount = NumberOfCamerasExpected.Value;
					NumberOfCamerasExpected = null;
					hasChanged = true;
				}
				// This block runs before the registration block, which reads
				// StripeCameraResolutionMM to convert WebMovementXMax. A resolution moved here is
				// therefore the one used there.
				if (CameraResolution_mm != null)
				{
					hardwareSettings.StripeCameraResolutionMM = CameraResolution_mm.Value;
					CameraResolution_mm = null;
					hasChanged = true;
				}

				// The traversing camera serial number has no target. It is cleared without being
				// copied, but only when the Hardware area resolves.
				if (CameraSerialNumberOfTraversingCamera != null)
				{
					CameraSerialNumberOfTraversingCamera = null;
					hasChanged = true;
				}
			}

			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.WebViewingJob] is InspectionConfig.WebViewingSettings webViewingSetting && WebViewingSettingKeyName != null)
			{
				webViewingSetting.SelectedSettingsKey = WebViewingSettingKeyName;
				WebViewingSettingKeyName = null;
				hasChanged = true;
			}

			// The lane conversion needs six collaborators: lane divider settings, the distortion
			// service, web viewing settings, stripe camera settings, hardware settings and the
			// user control scale service. If any one is missing, Lanes stays set for a later call.
			if (Lanes != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Lanes] is JalbeNix.ServiceRegistry.ILaneDividerSettings laneDividerSettings)
				{
					if (JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.Distortion] is JalbeNix.ServiceRegistry.IDistortionService distortionService)
					{
						if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.WebViewingJob] is TubeContracts.Configuration.IWebViewingSettings webViewingSettings)
						{
							if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.StripeCameraSettings] is StripeCameraSettings stripeCameraSettings1)
							{
								if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Hardware] is SystemSettings.HardwareSettings hardwareSettings1)
								{
									if (JalbeNix.ServiceRegistry.ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.UserControlScale] is JalbeNix.ServiceRegistry.IUserControlScaleService userControlScaleService)
									{
										// Sums the used pixel widths of cameras 0 to
										// NumberOfStripeCamerasExpected - 1. The loop counts down,
										// but that order doesn't change the sum. The width array
										// must hold at least that many entries.
										int totalPixels = 0;
										for (int iCamera = hardwareSettings1.NumberOfStripeCamerasExpected - 1; iCamera >= 0; iCamera--)
										{
											totalPixels += stripeCameraSettings1.StripeWidthNumberOfUsedPixels[iCamera];
										}
										// ratio is window pixels per camera pixel. Example: a
										// 1000-pixel window over two cameras with 2000 used pixels
										// each gives 1000 / 4000 = 0.25.
										double ratio = (double)userControlScaleService.UserControlWindowWidth / totalPixels;
										List<(double min, double max, bool enabled)> laneRangesMM = new List<(double min, double max, bool enabled)>();
										// The loop stops at the first lane whose left edge is at
										// or beyond the window width, so later lanes are skipped
										// even if they would fit. A right edge beyond the window
										// is clamped to the window width.
										for (int r = 0; r < Lanes.Length && Lanes[r].left_pos < userControlScaleService.UserControlWindowWidth; r++)
										{
											double p1 = Lanes[r].left_pos;
											double p2 = Math.Min(Lanes[r].Right, userControlScaleService.UserControlWindowWidth);

											// With a rotated live image, window positions are
											// mirrored before conversion. Example: in a 1000-pixel
											// window, a lane from 100 to 300 becomes 900 to 700.
											if (webViewingSettings.RotateLiveImage)
											{
												p1 = userControlScaleService.UserControlWindowWidth - p1;
												p2 = userControlScaleService.UserControlWindowWidth - p2;
											}
											// Dividing by ratio turns window pixels into camera
											// pixels. At ratio 0.25, 100 and 300 become 400 and
											// 1200, or 3600 and 2800 when mirrored. The distortion
											// service then maps each value to an absolute
											// millimetre position.
											p1 /= ratio;
											p2 /= ratio;
											p1 = distortionService.GetAbsolutePositionOutsideMM(p1);
											p2 = distortionService.GetAbsolutePositionOutsideMM(p2);
											// Min and Max undo the reversal that mirroring causes,
											// so each stored range has min <= max whatever the
											// rotation.
											laneRangesMM.Add((Math.Min(p1, p2), Math.Max(p1, p2), Lanes[r].enabled));
										}

										// Sorting by lower edge puts the lanes in ascending
										// millimetre order, which both lists below depend on.
										laneRangesMM = new List<(double min, double max, bool enabled)>(laneRangesMM.OrderBy(x => x.min));

										// Positions hold each lane's lower edge plus the last
										// lane's upper edge, giving one more boundary than there
										// are lanes. The upper edges of the other lanes are not
										// kept, so the lanes are treated as adjacent. Example:
										// ranges 0–50, 50–120 and 120–200 give positions 0, 50,
										// 120, 200.
										List<double> positions = new List<double>();
										List<int> disabledLanes = new List<int>();
										for (int i = 0, n = laneRangesMM.Count; i < n; i++)
										{
											positions.Add(laneRangesMM[i].min);
											if (!laneRangesMM[i].enabled)
											{
												// Indices follow the sorted order, not the order in
												// Lanes. In the example above, a disabled middle
												// lane gives DisabledLanes = [1].
												disabledLanes.Add(i);
											}
										}
										// With no lane in range, the divider settings are left
										// untouched. Lanes is still cleared below and still counts
										// as a change.
										if (laneRangesMM.Count > 0)
										{
											positions.Add(laneRangesMM[laneRangesMM.Count - 1].max);

											laneDividerSettings.DisabledLanes = disabledLanes.ToArray();
											laneDividerSettings.PositionsMM = positions.ToArray();
										}
										Lanes = null;
										hasChanged = true;
									}
								}
							}
						}
					}
				}
			}

			// Registration values are copied unchanged, except HistogramW, which becomes
			// HistogramWidth, and WebMovementXMax, which is converted to millimetres at the end of
			// this block.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Registration] is SystemSettings.RegistrationSettings registrationSettings)
			{
				if (RegistrationSampleZoneX != null)
				{
					registrationSettings.RegistrationSampleZoneX = RegistrationSampleZoneX.Value;
					RegistrationSampleZoneX = null;
					hasChanged = true;
				}
				if (RegistrationSampleZoneY != null)
				{
					registrationSettings.RegistrationSampleZoneY = RegistrationSampleZoneY.Value;
					RegistrationSampleZoneY = null;
					hasChanged = true;
				}
				if (HistogramW != null)
				{
					registrationSettings.HistogramWidth = HistogramW.Value;
					HistogramW = null;
					hasChanged = true;
				}
				if (HistogramUseSquaresForX != null)
				{
					registrationSettings.HistogramUseSquaresForX = HistogramUseSquaresForX.Value;
					HistogramUseSquaresForX = null;
					hasChanged = true;
				}
				if (HistogramUseSquaresForY != null)
				{
					registrationSettings.HistogramUseSquaresForY = HistogramUseSquaresForY.Value;
					HistogramUseSquaresForY = null;
					hasChanged = true;
				}
				if (HistoYLimitTop_px != null)
				{
					registrationSettings.HistoYLimitTop_px = HistoYLimitTop_px.Value;
					HistoYLimitTop_px = null;
					hasChanged = true;
				}
				if (HistoYLimitBottom_px != null)
				{
					registrationSettings.HistoYLimitBottom_px = HistoYLimitBottom_px.Value;
					HistoYLimitBottom_px = null;
					hasChanged = true;
				}
				if (EnableRegistrationFineTuning != null)
				{
					registrationSettings.EnableRegistrationFineTuning = EnableRegistrationFineTuning.Value;
					EnableRegistrationFineTuning = null;
					hasChanged = true;
				}
				if (YTQStartAcceptableTolerance != null)
				{
					registrationSettings.YTQStartAcceptableTolerance = YTQStartAcceptableTolerance.Value;
					YTQStartAcceptableTolerance = null;
					hasChanged = true;
				}
				if (YTQSwitchCount != null)
				{
					registrationSettings.YTQSwitchCount = YTQSwitchCount.Value;
					YTQSwitchCount = null;
					hasChanged = true;
				}
				if (YTQMedianAcceptableTolerance != null)
				{
					registrationSettings.YTQMedianAcceptableTolerance = YTQMedianAcceptableTolerance.Value;
					YTQMedianAcceptableTolerance = null;
					hasChanged = true;
				}
				if (XTQCapacity != null)
				{
					registrationSettings.XTQCapacity = XTQCapacity.Value;
					XTQCapacity = null;
					hasChanged = true;
				}
				if (XTQStartAcceptableTolerance != null)
				{
					registrationSettings.XTQStartAcceptableTolerance = XTQStartAcceptableTolerance.Value;
					XTQStartAcceptableTolerance = null;
					hasChanged = true;
				}
				if (XTQSwitchCount != null)
				{
					registrationSettings.XTQSwitchCount = XTQSwitchCount.Value;
					XTQSwitchCount = null;
					hasChanged = true;
				}
				if (XTQMedianAcceptableTolerance != null)
				{
					registrationSettings.XTQMedianAcceptableTolerance = XTQMedianAcceptableTolerance.Value;
					XTQMedianAcceptableTolerance = null;
					hasChanged = true;
				}
				if (DisableXSynchronisation != null)
				{
					registrationSettings.DisableXSynchronisation = DisableXSynchronisation.Value;
					DisableXSynchronisation = null;
					hasChanged = true;
				}
				if (DisableYSynchronisation != null)
				{
					registrationSettings.DisableYSynchronisation = DisableYSynchronisation.Value;
					DisableYSynchronisation = null;
					hasChanged = true;
				}

				if (WebMovementXMax != null)
				{
					// The hardware area is fetched through ServiceExtensions.Settings rather than
					// settingsService. Example: a resolution of 0.1 and a WebMovementXMax of 50
					// give 0.1 × 50 = 5.0 for WebMovementXMax_mm.
					if (JalbeNix.ServiceRegistry.ServiceExtensions.Settings[JalbeNix.ServiceRegistry.SettingsType.Hardware] is SystemSettings.HardwareSettings hardwareSettingsService)
					{
						registrationSettings.WebMovementXMax_mm = hardwareSettingsService.StripeCameraResolutionMM * WebMovementXMax.Value;
					}
					// The field is cleared even when the hardware area isn't found, and in that
					// case its value is not carried over.
					WebMovementXMax = null;
					hasChanged = true;
				}
			}

			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Placement] is TubeContracts.Configuration.IPlacementSettings placementSettings)
			{
				if (MaxSpeed_mpmin != null)
				{
					// The long legacy values are narrowed with an explicit int cast here, as are
					// DecelTime_s, CameraToTarget_mm, SlowDownDistance_mm and CameraToDefect_mm. A
					// value outside the range of int does not come through the cast unchanged.
					placementSettings.MaxSpeed_mpmin = (int)MaxSpeed_mpmin.Value;
					MaxSpeed_mpmin = null;
					hasChanged = true;
				}

				if (DecelTime_s != null)
				{
					placementSettings.DecelTime_s = (int)DecelTime_s.Value;
					DecelTime_s = null;
					hasChanged = true;
				}

				if (DefectSignalDuration_stripes != null)
				{
					placementSettings.DefectSignalDuration_stripes = DefectSignalDuration_stripes.Value;
					DefectSignalDuration_stripes = null;
					hasChanged = true;
				}

				if (CameraToTarget_mm != null)
				{
					placementSettings.CameraToTarget = (int)CameraToTarget_mm.Value;
					CameraToTarget_mm = null;
					hasChanged = true;
				}

				if (SlowDownDistance_mm != null)
				{
					placementSettings.SlowDownDistance_mm = (int)SlowDownDistance_mm.Value;
					SlowDownDistance_mm = null;
					hasChanged = true;
				}

				if (SlowDownSpeed_mpmin != null)
				{
					placementSettings.SlowDownSpeed_mpmin = SlowDownSpeed_mpmin.Value;
					SlowDownSpeed_mpmin = null;
					hasChanged = true;
				}

				if (CameraToDefect_mm != null)
				{
					placementSettings.CameraToDefect = (int)CameraToDefect_mm.Value;
					CameraToDefect_mm = null;
					hasChanged = true;
				}

				if (HoldBeforeStop_mm != null)
				{
					placementSettings.HoldBeforeStop_mm = HoldBeforeStop_mm.Value;
					HoldBeforeStop_mm = null;
					hasChanged = true;
				}

				if (ResumeAfterStart_mm != null)
				{
					placementSettings.ResumeAfterStart_mm = ResumeAfterStart_mm.Value;
					ResumeAfterStart_mm = null;
					hasChanged = true;
				}

				// DefectRepeatAccumulation also lands in the Placement area, although its legacy
				// field sits apart from the placement fields.
				if (DefectRepeatAccumulation != null)
				{
					placementSettings.DefectRepeatAccumulation = DefectRepeatAccumulation.Value;
					DefectRepeatAccumulation = null;
					hasChanged = true;
				}
			}

			// The HR edge-detection values lose their HRInspectionEdgeDetection prefix in the
			// target area; otherwise they are copied as they are.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.EdgeDetectionSettings] is EdgeDetectionSettings edgeDetectionSettings)
			{
				if (HRInspectionEdgeDetectionMaxHysteresisThreshold != null)
				{
					edgeDetectionSettings.MaxHysteresisThreshold = HRInspectionEdgeDetectionMaxHysteresisThreshold.Value;
					HRInspectionEdgeDetectionMaxHysteresisThreshold = null;
					hasChanged = true;
				}
				if (HRInspectionEdgeDetectionMinHysteresisThreshold != null)
				{
					edgeDetectionSettings.MinHysteresisThreshold = HRInspectionEdgeDetectionMinHysteresisThreshold.Value;
					HRInspectionEdgeDetectionMinHysteresisThreshold = null;
					hasChanged = true;
				}
				if (HRInspectionEdgeDetectionGaussianMaskSize != null)
				{
					edgeDetectionSettings.GaussianMaskSize = HRInspectionEdgeDetectionGaussianMaskSize.Value;
					HRInspectionEdgeDetectionGaussianMaskSize = null;
					hasChanged = true;
				}
				if (HRInspectionEdgeDetectionSigmaForGaussianKernel != null)
				{
					edgeDetectionSettings.SigmaForGaussianKernel = HRInspectionEdgeDetectionSigmaForGaussianKernel.Value;
					HRInspectionEdgeDetectionSigmaForGaussianKernel = null;
					hasChanged = true;
				}
				if (HRInspectionEdgeDetectionPerformEdgeDilationTwice != null)
				{
					edgeDetectionSettings.PerformEdgeDilationTwice = HRInspectionEdgeDetectionPerformEdgeDilationTwice.Value;
					HRInspectionEdgeDetectionPerformEdgeDilationTwice = null;
					hasChanged = true;
				}
				if (HRInspectionEdgeDetectionOtsuThresholdBias != null)
				{
					edgeDetectionSettings.OtsuThresholdBias = HRInspectionEdgeDetectionOtsuThresholdBias.Value;
					HRInspectionEdgeDetectionOtsuThresholdBias = null;
					hasChanged = true;
				}
				if (HRInspectionEdgeDetectionOtsuEdgeDilation != null)
				{
					edgeDetectionSettings.OtsuEdgeDilation = HRInspectionEdgeDetectionOtsuEdgeDilation.Value;
					HRInspectionEdgeDetectionOtsuEdgeDilation = null;
					hasChanged = true;
				}
			}

			// Same combined condition as the PdfReport block. Without a legacy value, nothing is
			// written.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.RollMap] is SystemSettings.RollMapSettings rollMapSettings && UseDynamicRollMap != null)
			{
				rollMapSettings.UseDynamicRollMap = UseDynamicRollMap.Value;
				UseDynamicRollMap = null;
				hasChanged = true;
			}

			// The coarse, fine and edge-tolerant flags and the parallel feed count move to the
			// Inspection area. The exclusion radius is handled in a separate lookup further down.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Inspection] is InspectionSettings inspectionSettings)
			{
				if (UseCoarseInspection != null)
				{
					inspectionSettings.UseCoarseInspection = UseCoarseInspection.Value;
					UseCoarseInspection = null;
					hasChanged = true;
				}
				if (UseFineInspection != null)
				{
					inspectionSettings.UseFineInspection = UseFineInspection.Value;
					UseFineInspection = null;
					hasChanged = true;
				}
				if (EdgeTolerantMode != null)
				{
					inspectionSettings.EdgeTolerantMode = EdgeTolerantMode.Value;
					EdgeTolerantMode = null;
					hasChanged = true;
				}
				if (NumberOfParallelFeedsInAlgorithms != null)
				{
					inspectionSettings.NumberOfParallelFeedsInAlgorithms = NumberOfParallelFeedsInAlgorithms.Value;
					NumberOfParallelFeedsInAlgorithms = null;
					hasChanged = true;
				}
			}

			// The key-name moves test the legacy field before looking up the area, the reverse of
			// the blocks above. Either way, the field stays set when its area doesn't resolve.
			if (ColorInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.LRInspectionColor] is InspectionConfig.LRColorInspectionSettings lrColor)
				{
					lrColor.SelectedSettingsKey = ColorInspectionSettingKeyName;
					ColorInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (LightInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.LRInspectionLight] is InspectionConfig.LRLightInspectionSettings lrLight)
				{
					lrLight.SelectedSettingsKey = LightInspectionSettingKeyName;
					LightInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (DefectInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.LRInspectionDefect] is InspectionConfig.LRDefectInspectionSettings lrDefect)
				{
					lrDefect.SelectedSettingsKey = DefectInspectionSettingKeyName;
					DefectInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (HRColorInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.HRInspectionColor] is InspectionConfig.HRColorInspectionSettings hrColor)
				{
					hrColor.SelectedSettingsKey = HRColorInspectionSettingKeyName;
					HRColorInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (HRLightInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.HRInspectionLight] is InspectionConfig.HRLightInspectionSettings hrLight)
				{
					hrLight.SelectedSettingsKey = HRLightInspectionSettingKeyName;
					HRLightInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (HRDefectInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.HRInspectionDefect] is InspectionConfig.HRDefectInspectionSettings hrDefect)
				{
					hrDefect.SelectedSettingsKey = HRDefectInspectionSettingKeyName;
					HRDefectInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (HRSecondaryDefectInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.HRInspectionSecondary] is InspectionConfig.HRDefectInspectionSecondarySettings hrSecondary)
				{
					hrSecondary.SelectedSettingsKey = HRSecondaryDefectInspectionSettingKeyName;
					HRSecondaryDefectInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (HRMatrixDefectInspectionSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.HRInspectionMatrix] is InspectionConfig.HRDefectInspectionMatrixSettings hrMatrix)
				{
					hrMatrix.SelectedSettingsKey = HRMatrixDefectInspectionSettingKeyName;
					HRMatrixDefectInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			// Both scan-mode values need the ScanModeInspection area. StripeOffsets goes through
			// AssignStripeOffsets, and the key name becomes SelectedSettingsKey.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.ScanModeInspection] is InspectionConfig.ScanModeInspectionSettings scanModeSettings)
			{
				if (StripeOffsets != null)
				{
					scanModeSettings.AssignStripeOffsets(StripeOffsets);
					StripeOffsets = null;
					hasChanged = true;
				}

				if (ScanModeInspectionSettingKeyName != null)
				{
					scanModeSettings.SelectedSettingsKey = ScanModeInspectionSettingKeyName;
					ScanModeInspectionSettingKeyName = null;
					hasChanged = true;
				}
			}
			if (SharpenVisualSettingKeyName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.SharpenVisual] is InspectionConfig.SharpenVisualSettings sharpenVisual)
				{
					sharpenVisual.SelectedSettingsKey = SharpenVisualSettingKeyName;
					SharpenVisualSettingKeyName = null;
					hasChanged = true;
				}
			}
			// The selected cylinder name becomes the Cylinders area's SelectedSettingsKey.
			if (TraversingCameraSelectedCylinderName != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Cylinders] is CylindersSettings cylindersSettings)
				{
					cylindersSettings.SelectedSettingsKey = TraversingCameraSelectedCylinderName;
					TraversingCameraSelectedCylinderName = null;
					hasChanged = true;
				}
			}
			// A second lookup of the Inspection area, used only for the exclusion region radius.
			if (CameraIntersectionExclusionRegionRadius != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Inspection] is InspectionSettings inspectionService)
				{
					inspectionService.CameraIntersectionExclusionRegionRadius = CameraIntersectionExclusionRegionRadius.Value;
					CameraIntersectionExclusionRegionRadius = null;
					hasChanged = true;
				}
			}

			// The settings dialog code moves to the UI area as it is.
			if (SettingsDlgCode != null)
			{
				if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.UI] is TubeContracts.Configuration.IUISettings uiSettings)
				{
					uiSettings.SettingsDlgCode = SettingsDlgCode;
					SettingsDlgCode = null;
					hasChanged = true;
				}
			}

			// The TraversingCamera area is matched as IEagleViewCameraImage. Gain, image centre
			// and both buffer counts move to it under shorter names.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.TraversingCamera] is TubeContracts.Configuration.EagleView.IEagleViewCameraImage traversingCameraSettings)
			{
				if (TraversingCameraCameraMasterGainFactor != null)
				{
					traversingCameraSettings.MasterGainFactor = TraversingCameraCameraMasterGainFactor.Value;
					TraversingCameraCameraMasterGainFactor = null;
					hasChanged = true;
				}
				if (TraversingCameraImagePositionCenterX != null)
				{
					traversingCameraSettings.ImagePositionCenterX = TraversingCameraImagePositionCenterX.Value;
					TraversingCameraImagePositionCenterX = null;
					hasChanged = true;
				}
				if (NumberOfCameraDriverImageBuffersForTraversingCamera != null)
				{
					traversingCameraSettings.NumberOfDriverImageBuffers = NumberOfCameraDriverImageBuffersForTraversingCamera.Value;
					NumberOfCameraDriverImageBuffersForTraversingCamera = null;
					hasChanged = true;
				}
				if (NumberOfTubeScanImageBuffersForTraversingCamera != null)
				{
					traversingCameraSettings.NumberOfTubeScanImageBuffers = NumberOfTubeScanImageBuffersForTraversingCamera.Value;
					NumberOfTubeScanImageBuffersForTraversingCamera = null;
					hasChanged = true;
				}
			}

			// The defect display timing and confirmation values move to the DefectView area
			// unchanged; DefectsAfterGlowTime stays a long.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.DefectView] is DefectViewSettings defectViewSettings)
			{
				if (DefectsAfterGlowTime != null)
				{
					defectViewSettings.DefectsAfterGlowTime = DefectsAfterGlowTime.Value;
					DefectsAfterGlowTime = null;
					hasChanged = true;
				}
				if (DefectBlinkingOnTime != null)
				{
					defectViewSettings.DefectBlinkingOnTime = DefectBlinkingOnTime.Value;
					DefectBlinkingOnTime = null;
					hasChanged = true;
				}
				if (DefectBlinkingOffTime != null)
				{
					defectViewSettings.DefectBlinkingOffTime = DefectBlinkingOffTime.Value;
					DefectBlinkingOffTime = null;
					hasChanged = true;
				}
				if (FreezeLiveViewDuringDefectsAfterGlowTime != null)
				{
					defectViewSettings.FreezeLiveViewDuringDefectsAfterGlowTime = FreezeLiveViewDuringDefectsAfterGlowTime.Value;
					FreezeLiveViewDuringDefectsAfterGlowTime = null;
					hasChanged = true;
				}
				if (ManualDefectConfirmation != null)
				{
					defectViewSettings.ManualDefectConfirmation = ManualDefectConfirmation.Value;
					ManualDefectConfirmation = null;
					hasChanged = true;
				}
			}

			// The three shape lists are handed to setter methods. Each list is nulled only after
			// its own setter has been called.
			if (settingsService?[JalbeNix.ServiceRegistry.SettingsType.Zones] is ZoneSettings zonesSettings)
			{
				if (ExclusionRegions != null)
				{
					zonesSettings.SetNoInspectionZones(ExclusionRegions);
					ExclusionRegions = null;
					hasChanged = true;
				}

				if (SecondaryInspectionZones != null)
				{
					zonesSettings.SetSecondaryZones(SecondaryInspectionZones);
					SecondaryInspectionZones = null;
					hasChanged = true;
				}

				if (MatrixInspectionZones != null)
				{
					zonesSettings.SetMatrixZones(MatrixInspectionZones);
					MatrixInspectionZones = null;
					hasChanged = true;
				}
			}

			// True when any field was cleared in this call, whether or not its value was written
			// to an area.
			return hasChanged;
		}
		#endregion
	}
}
