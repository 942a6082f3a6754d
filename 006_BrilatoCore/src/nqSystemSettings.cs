/*
 * Reads the SystemSettings.xml file from the config directory into a temporary nqSystemSettings
 * instance, copies every populated value into the matching settings object held by the settings
 * service, and then deletes the file. HandleObsoleteSettings is the entry point: it deserializes
 * the file, calls RemoveObsoleteSettings on that instance, and returns its flag. The class serves
 * only as a deserialization target; every member is a reference or a nullable value type
 * defaulting to null, so anything missing from the XML stays null and is skipped.
 * RemoveObsoleteSettings has one section per target settings type, looks the target up by
 * SettingsType, moves each non-null value, nulls the field and raises didMigrate.
 */
using System;
using System.ComponentModel;
using System.Threading;
using AuxiliaryFunctions;
using TubeContracts.Enums;
using TubeContracts.Configuration;
using Brilato.Core.InspectionConfig;
using TubeContracts;
using TubeHardware;
using Brilato.Core.SystemSettings;
using Brilato.Core.SystemSettings.QLink;
using TubeContracts.Hardware;
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;
using JalbeNix.EagleView.Settings;
using JalbeNix.EagleView.Settings.CameraImage;
using JalbeNix.EagleView.Settings.StepperMotor;

namespace Brilato.Core
{
    #region Obsoleted configuration files

    /// <summary>
    /// Holds the contents of the legacy file only long enough for RemoveObsoleteSettings to move
    /// them. No instance is kept: HandleObsoleteSettings creates one per call and drops it after
    /// the file is deleted, so nulling a field only tracks progress inside one run.
    /// </summary>
    public class nqSystemSettings
    {
        #region Obsoleted properties

        /// <summary>
        /// Every member here uses DefaultValue(null) and starts out null. For value settings a
        /// nullable type lets the migration tell "absent from the file" from a real zero or false.
        /// For example, bMetric missing gives null and is skipped, while an explicit false is
        /// copied as false and counts as a migration.
        /// </summary>
        [Obsolete("Use 'SettingType.DefectViewEnhancement' from SettingsService instead.")]
        [DefaultValue(null)]
        public DefectViewEnhancementSettings DefectViewEnhancementConfiguration = null;


        /// <summary>
        /// Handed to RollMapSettings.AssignAs with StoreIn.User. It is the only section in the
        /// class that passes User.
        /// </summary>
        [Obsolete("Use 'SettingType.RollMapExtended' from SettingsService instead.")]
        [DefaultValue(null)]
        public nqSystemSettingRollMap RollmapConfiguration = null;

        [Obsolete("Use 'SettingType.PdfComparison' from SettingsService instead.")]
        [DefaultValue(null)]
        public PdfComparisonSettings PdfComparisonConfiguration = null;

        /// <summary>
        /// Only four of its properties are read, copied one by one into IOControlSettings under
        /// different names, such as DefectSignalOutputMethod to DefectControlMethod.
        /// </summary>
        [Obsolete("Use 'SettingType.Placement' from SettingsService instead.")]
        [DefaultValue(null)]
        public nqSystemSettingsPlacement PlacementConfiguration = null;

        [Obsolete("Use 'SettingType.DistanceMonitoring' from SettingsService instead.")]
        [DefaultValue(null)]
        public DistanceMonitoringSettings DistanceMonitoringConfiguration = null;

        /// <summary>
        /// This has no "= null" initializer, unlike the fields above, but a reference field starts
        /// as null anyway. Both the StripeCameraSettings section and AoiStartOffset and
        /// AoiExpansionSize write into the same target.
        /// </summary>
        [Obsolete("Use 'SettingType.StripeCameraSettings' from SettingsService instead.")]
        [DefaultValue(null)]
        public StripeCameraSettings StripeCameraConfiguration;

        /// <summary>
        /// Copied into HardwareSettings.TraversingCameraExpected only when it has a value. A value
        /// of false is still migrated.
        /// </summary>
        [Obsolete("Moved to HardwareSettings. Use 'SettingType.Hardware' from SettingsService.")]
        [DefaultValue(null)]
        public bool? TraversingCameraExpected;

        /// <summary>
        /// This and the three address lines go to the PdfReport settings object one by one. Each
        /// string is moved only if it contains a non-whitespace character, so blank entries are
        /// left in place.
        /// </summary>
        [Obsolete("Moved to PdfReportSettings. Use 'SettingType.PdfReport' from SettingsService.")]
        [DefaultValue(null)]
        public string CompanyName;

        [Obsolete("Moved to PdfReportSettings. Use 'SettingType.PdfReport' from SettingsService.")]
        [DefaultValue(null)]
        public string AddressLine1;

        [Obsolete("Moved to PdfReportSettings. Use 'SettingType.PdfReport' from SettingsService.")]
        [DefaultValue(null)]
        public string AddressLine2;

        [Obsolete("Moved to PdfReportSettings. Use 'SettingType.PdfReport' from SettingsService.")]
        [DefaultValue(null)]
        public string AddressLine3;

        /// <summary>
        /// Handed whole to RegistrationSettings.AssignAs with StoreIn.System. The three
        /// registration sizes declared further down are copied into the same target afterwards.
        /// </summary>
        [Obsolete("Use 'SettingType.RegistrationSystem' from SettingsService instead.")]
        [DefaultValue(null)]
        public RegistrationSettings RegistrationZoneZoomToolSettings;

        /// <summary>
        /// Lands in IRollSettings.MaxRepeatsPerRoll, whose name differs from this field's.
        /// </summary>
        [Obsolete("Moved to RollSettings. Use 'SettingType.Roll' from SettingsService.")]
        [DefaultValue(null)]
        public int? MaximumNumberOfRepeatsPerRoll;

        /// <summary>
        /// Handed to DefectQueueSettings.AssignAs with StoreIn.File. It is the only section that
        /// uses File.
        /// </summary>
        [Obsolete("Use 'SettingType.GraphicalDefectQueue' from SettingsService.")]
        [DefaultValue(null)]
        public DefectQueueSettings DefectQueueConfiguration;

        [Obsolete("Moved to RollSettings. Use 'SettingType.Roll' from SettingsService.")]
        [DefaultValue(null)]
        public double? MaxPhysicalRepeatHeight_mm;

        /// <summary>
        /// Carries two nested objects, AutoMatrixDetectionSettings and MagicWandToolSettings. Each
        /// goes to its own settings type before the parent goes to ZoneProcessingSettings.
        /// </summary>
        [Obsolete("Use SettingsTypes 'ZoneProcessing, AutoMatrixDetection and AutoMatrixMagicWandTool' from SettingsService instead.")]
        [DefaultValue(null)]
        public nqSystemSettingZoneProcessing ZoneProcessingConfiguration;

        [Obsolete("Moved to QLinkSettings. Use 'SettingType.QLinkConfiguration' from SettingsService.")]
        [DefaultValue(null)]
        public QLinkConfiguration QLinkConfiguration;


        /// <summary>
        /// Becomes WebViewingSettings.AllowAlt1WebViewing.
        /// </summary>
        [Obsolete("Moved to nqWebViewingSettings.AllowAlt1WebViewing. Use 'SettingType.WebViewing' from SettingsService.")]
        [DefaultValue(null)]
        public bool? HasAlt1WebViewing;

        [Obsolete("Moved to HardwareSettings. Use 'SettingsType.Hardware' from SettingsService.")]
        [DefaultValue(null)]
        public double? EncoderResolution_mm;

        [Obsolete("Moved to HardwareSettings. Use 'SettingsType.Hardware' from SettingsService.")]
        [DefaultValue(null)]
        public double? StripeCamera_EncoderResolution_multiplier;

        /// <summary>
        /// Becomes IUserIOSettings.Metric.
        /// </summary>
        [Obsolete("Moved to IUserIOSettings. Use 'SettingsType.UserIO' from SettingsService")]
        [DefaultValue(null)]
        public bool? bMetric;

        [Obsolete("Moved to EnvironmentSettings. Use 'SettingsType.Environment' from SettingsService")]
        [DefaultValue(null)]
        public string ShutDownCommandString;

        /// <summary>
        /// Copied into IEnvironmentSettings.SaveTicks when non-null, with zero included.
        /// </summary>
        [Obsolete("Moved to EnvironmentSettings. Use 'SettingsType.Environment' from SettingsService")]
        [DefaultValue(null)]
        public long? SaveTicks;

        [Obsolete("Moved to IUserIOSettings. Use 'SettingsType.UserIO' from SettingsService")]
        [DefaultValue(null)]
        public Language? CurrentLanguage;

        [Obsolete("Moved to IUISettings. Use 'SettingsType.UI' from SettingsService")]
        [DefaultValue(null)]
        public string VisualSettingsZoomRectangleColorName;

        [Obsolete("Moved to StripeCamera. Use 'SettingsType.StripeCamera' from SettingsService")]
        [DefaultValue(null)]
        public int? AoiStartOffset;

        [Obsolete("Moved to StripeCamera. Use 'SettingsType.StripeCamera' from SettingsService")]
        [DefaultValue(null)]
        public int? AoiExpansionSize;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public bool? ApplyMirroringOnCamera;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public int? BlackLevelOffset;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public bool? BlackLevelModeAuto;

        /// <summary>
        /// A nullable enum, so the default enum member is still migrated when it is written
        /// explicitly in the file.
        /// </summary>
        [Obsolete("Moved to InspectionSettings. Use SettingsType.Inspection.")]
        [DefaultValue(null)]
        public CannyImplementation? CannyImplementationUsed;

        /// <summary>
        /// This field has the same name as its type. In the migration's "is" pattern the name
        /// denotes the type, and in the "!= null" test it denotes this field.
        /// </summary>
        [Obsolete("Moved to CameraBufferOverloadSettings. Use SettingsType.CameraBufferOverload.")]
        [DefaultValue(null)]
        public CameraBufferOverloadHandlerSettings CameraBufferOverloadHandlerSettings;

        [Obsolete("Moved to InspectionSettings. Use SettingsType.Inspection.")]
        [DefaultValue(null)]
        public bool? Use24V8Erosion;

        [Obsolete("Moved to InspectionSettings. Use SettingsType.Inspection.")]
        [DefaultValue(null)]
        public int? RepeatsInReferenceImage;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public bool? VisionInterfaceEnabled;

        [Obsolete("Moved to HardwareSettings. Use 'SettingsType.Hardware' from SettingsService.")]
        [DefaultValue(null)]
        public int? I2CRegisterAddress;

        /// <summary>
        /// Lands in IRollSettings.MaximumNumberOfRepeatsOverflowAutoresetSecondes, whose name
        /// differs from this field's.
        /// </summary>
        [Obsolete("Moved to RollSettings. Use 'SettingType.Roll' from SettingsService.")]
        [DefaultValue(null)]
        public int? MaximumNumberOfRepeatsOverflowAutoreset_sec;

        /// <summary>
        /// Of this object only HasMainBackLight, HasMainBackLight2, HasMainFrontLight and
        /// HasMainUVLight are copied into HardwareSettings.
        /// </summary>
        [Obsolete("Moved to HardwareSettings. Use 'SettingType.Hardware' from SettingsService.")]
        [DefaultValue(null)]
        public nqHardwareDefinition HardwareDefinition;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public bool? EnableStripeCamerasMissingTriggerDetection;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public int? NumberOfMissingTriggerAsEmergencyError;

        /// <summary>
        /// A nullable System.Threading.ThreadPriority, copied into
        /// ICameraSettings.CameraThreadPriority.
        /// </summary>
        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public ThreadPriority? CameraThreadPriority;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public bool? CombineStripes;

        /// <summary>
        /// Moved into the strobe illumination settings registered under SettingsType.Lightning, and
        /// only when it is non-blank.
        /// </summary>
        [Obsolete("Moved to LightningSettings. Use 'SettingsType.Lightning' from SettingsService")]
        [DefaultValue(null)]
        public string StrobeMode;

        [Obsolete("Moved to CameraSettings. Use SettingsType.Camera.")]
        [DefaultValue(null)]
        public string BayerFilter;

        /// <summary>
        /// Source for the traversing-camera migration. Its SyncLeds X and Y offsets are spread over
        /// every scan-mode inspection setting, and its five sub-objects (ViewWindow, CameraImage,
        /// StepperMotor, SyncLeds, UserInterface) each go to their own settings type.
        /// </summary>
        [Obsolete("Moved to EagleViewSettings. Use SettingsType.EagleView.")]
        [DefaultValue(null)]
        public nqSystemSettingTraversingCamera TraversingCameraConfiguration;

        /// <summary>
        /// Five of its properties are copied into IAutoWasteSettings. AutoWasteSelection lands in
        /// AutoWasteMode.
        /// </summary>
        [Obsolete("Moved to own AutoWasteSettings file. Use SettingsType.AutoWaste.")]
        [DefaultValue(null)]
        public WasteConfiguration WasteConfiguration;

        /// <summary>
        /// Moved to RegistrationSystemSettings.
        /// </summary>
        [Obsolete("Moved to RegistrationSystemSettings. Use SettingsType.RegistrationSystem.")]
        [DefaultValue(null)]
        public double? WebMovementLimit_mm;

        /// <summary>
        /// Moved to RegistrationSystemSettings.
        /// </summary>
        [Obsolete("Moved to RegistrationSystemSettings. Use SettingsType.RegistrationSystem.")]
        [DefaultValue(null)]
        public double? RegistrationSampleZoneUIWidth_mm;

        /// <summary>
        /// Moved to RegistrationSystemSettings.
        /// </summary>
        [Obsolete("Moved to RegistrationSystemSettings. Use SettingsType.RegistrationSystem.")]
        [DefaultValue(null)]
        public double? RegistrationSampleZoneUIHeight_mm;

        /// <summary>
        /// Moved to PdfReportSystemSettings.
        /// </summary>
        [Obsolete("Moved to PdfReportSystemSettings. Use SettingsType.PdfReportSystem.")]
        [DefaultValue(null)]
        public string MachineNumber;

        /// <summary>
        /// Moved to PdfReportSystemSettings.
        /// </summary>
        [Obsolete("Moved to PdfReportSystemSettings. Use SettingsType.PdfReportSystem.")]
        [DefaultValue(null)]
        public System.Collections.Generic.List<string> RecentOperators;

        #endregion

        #region Obsoleted settings classes

        /// <summary>
        /// This is the only member declared as an auto-property rather than a field. It is handed
        /// to QLinkRewinderSettings.AssignAs with StoreIn.Machine.
        /// </summary>
        [Obsolete("Moved to own file. Use SettingsType.QLinkRewinder from SettingsService instead.")]
        [DefaultValue(null)]
        public QLinkRewinderSettings QLinkRewinderConfiguration { get; set; }

        [Obsolete("Use SnapshotRecordingSettings")]
        [DefaultValue(null)]
        public SnapshotRecordingSettings SnapshotRecordingConfiguration;

        /// <summary>
        /// Paired with CameraGainBoosts. Both arrays are converted to string lists for
        /// IDSCameraSettings, and CameraMasterGains alone decides whether that happens.
        /// </summary>
        [Obsolete("Use IDSCameraSettings")]
        [DefaultValue(null)]
        public int[] CameraMasterGains;

        [Obsolete("Use IDSCameraSettings")]
        [DefaultValue(null)]
        public bool[] CameraGainBoosts;

        /// <summary>
        /// Read only in the HardwareSettings section, which clears it and raises the migration flag
        /// without copying the value anywhere.
        /// </summary>
        [Obsolete("Use IDSCameraSettings")]
        [DefaultValue(null)]
        public string CameraSerialNumberOfTraversingCamera;

        #endregion

        #region Methods for handling obsolete settings

        /// <summary>
        /// Runs the one-time migration if SystemSettings.xml exists. It returns true only when
        /// RemoveObsoleteSettings moved at least one value, and false when the file is absent.
        /// </summary>
        public static bool HandleObsoleteSettings()
        {
            // Same directory and file name that the deserialization call below receives as
            // separate arguments.
            var pPath = System.IO.Path.Combine(AuxiliaryFunctions.IO.Directories.PathConfig, "SystemSettings.xml");

            if (System.IO.File.Exists(pPath)) //SystemSettings-file is no longer used
            {
                // Loads the whole file into a throwaway instance whose fields act as the list of
                // values still to move.
                nqSystemSettings _tmpSystemSettings = nqSafeSerializationWrapper.DeserializeFromFile<nqSystemSettings>(AuxiliaryFunctions.IO.Directories.PathConfig, "SystemSettings.xml", 1);
                // The migration must run before the delete, because the deserialized instance is
                // the only remaining copy of these values once the file is gone.
                bool didMigrate = _tmpSystemSettings.RemoveObsoleteSettings();
                // The file is removed whether or not anything migrated. It is also removed when
                // the settings service was unavailable, so a later call finds no file and returns
                // false.
                System.IO.File.Delete(pPath);
                return didMigrate;
            }
            return false;
        }

        /// <summary>
        /// Moves each non-null legacy value into the live settings object for its SettingsType and
        /// nulls the field afterwards. Each section is independent: a missing or differently typed
        /// target skips only that section. Whole objects go through AssignAs with a StoreIn target,
        /// while single values are assigned property by property.
        /// </summary>
        private bool RemoveObsoleteSettings()
        {
            // Set to true by any section that moved a value. It never goes back to false, so the
            // result means "at least one value moved".
            var didMigrate = false;

            // The "as" cast yields null when the service entry is not an ISettingsService. In that
            // case every section is skipped and the method returns false.
            var _settings = ServiceExtensions.Services[ServiceType.Settings] as ISettingsService;

            if (_settings != null)
            {
                #region Migrate settings from SystemSettings.cs

                #region DefectViewEnhancementSettings

                // The "is" pattern fails both when the indexer returns null and when it returns
                // another type. Either way the legacy value stays on this temporary instance and
                // is not moved.
                if (_settings[SettingsType.DefectViewEnhancement] is DefectViewEnhancementSettings tmpDefectViewEnhancementSettings
                    && DefectViewEnhancementConfiguration != null)
                {
                    // Passes StoreIn.System. Compare StoreIn.User for the roll map,
                    // StoreIn.Machine for the rewinder and StoreIn.File for the defect queue.
                    tmpDefectViewEnhancementSettings.AssignAs(DefectViewEnhancementConfiguration, StoreIn.System);
                    // Clearing the field after the copy keeps the instance's state in line with
                    // what is left to move.
                    DefectViewEnhancementConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region RollMapSettings
                
                if (_settings[SettingsType.RollMapExtended] is RollMapSettings tmpRollMap
                    && RollmapConfiguration != null)
                {
                    tmpRollMap.AssignAs(RollmapConfiguration, StoreIn.User);
                    RollmapConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region PdfComparisonSettings

                if (_settings[SettingsType.PdfComparison] is PdfComparisonSettings tmpPdfComparisonSettings
                    && PdfComparisonConfiguration != null)
                {
                    tmpPdfComparisonSettings.AssignAs(PdfComparisonConfiguration, StoreIn.System);
                    PdfComparisonConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region IOControlSettings

                // The target here is IOControlSettings, even though the source field is named for
                // placement. Only the four output-signal values below are taken from it.
                if (_settings[SettingsType.IOControl] is IOControlSettings tmpIOControlSettings
                    && PlacementConfiguration != null)
                {
                    tmpIOControlSettings.DefectControlMethod = PlacementConfiguration.DefectSignalOutputMethod;
                    tmpIOControlSettings.DistanceMonitoring = PlacementConfiguration.DistanceMonitoringOutputSignalEnabled;
                    tmpIOControlSettings.QLinkDefect = PlacementConfiguration.QLinkDefectOutputSignalEnabled;
                    tmpIOControlSettings.QLinkWaste = PlacementConfiguration.QLinkWasteOutputSignalEnabled;
                    PlacementConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region ZoneProcessingSettings, AutoMatrixDetectionSettings and AutoMatrixMagicWandToolSettings

                /* Move settings from AutoPlacement.dll-files into Core.dll-files */
                
                if (_settings[SettingsType.ZoneProcessing] is ZoneProcessingSettings tmpZoneProcessingSettings
                    && _settings[SettingsType.AutoMatrixDetection] is AutoMatrixDetectionSettings tmpAutoMatrixDetectionSettings
                    && _settings[SettingsType.AutoMatrixMagicWandTool] is AutoMatrixMagicWandToolSettings tmpMagicWandToolSettings
                    && ZoneProcessingConfiguration != null)
                {
                    // The nested objects are handed to their own types before the parent is
                    // assigned, and the parent assignment receives the complete object as well.
                    tmpAutoMatrixDetectionSettings.AssignAs(ZoneProcessingConfiguration.AutoMatrixDetectionSettings, StoreIn.System);
                    tmpMagicWandToolSettings.AssignAs(ZoneProcessingConfiguration.MagicWandToolSettings, StoreIn.System);
                    tmpZoneProcessingSettings.AssignAs(ZoneProcessingConfiguration, StoreIn.System); //<-Include all settings

                    ZoneProcessingConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region DistanceMonitoringSettings

                if (_settings[SettingsType.DistanceMonitoring] is DistanceMonitoringSettings tmpDistanceMonitoring
                    && DistanceMonitoringConfiguration != null)
                {
                    tmpDistanceMonitoring.AssignAs(DistanceMonitoringConfiguration, StoreIn.System);
                    DistanceMonitoringConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region QLinkConfiguration

                // The target type and this field share the name QLinkConfiguration. In the pattern
                // the name is the type, and in the "!= null" test it is the field.
                if (_settings[SettingsType.QLinkConfiguration] is QLinkConfiguration tmpQLinkConfiguration
                    && QLinkConfiguration != null)
                {
                    tmpQLinkConfiguration.AssignAs(QLinkConfiguration, StoreIn.System);
                    QLinkConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region PdfReportSettings

                // Each PdfReport value is checked and moved on its own, so a file that holds only
                // a machine number still migrates that one value.
                if (_settings[SettingsType.PdfReport] is JalbeNix.PdfReport.Settings.PdfReportSettings tmpPdfSettings)
                {
                    // IsNullOrWhiteSpace already returns true for null, so this test passes only
                    // for strings with visible content. For example, "   " is skipped and leaves
                    // didMigrate unchanged.
                    if (CompanyName != null && !String.IsNullOrWhiteSpace(CompanyName))
                    {
                        tmpPdfSettings.CompanyName = CompanyName;
                        CompanyName = null;
                        didMigrate = true;
                    }
                    if (AddressLine1 != null && !String.IsNullOrWhiteSpace(AddressLine1))
                    {
                        tmpPdfSettings.AddressLine1 = AddressLine1;
                        AddressLine1 = null;
                        didMigrate = true;
                    }
                    if (AddressLine2 != null && !String.IsNullOrWhiteSpace(AddressLine2))
                    {
                        tmpPdfSettings.AddressLine2 = AddressLine2;
                        AddressLine2 = null;
                        didMigrate = true;
                    }
                    if (AddressLine3 != null && !String.IsNullOrWhiteSpace(AddressLine3))
                    {
                        tmpPdfSettings.AddressLine3 = AddressLine3;
                        AddressLine3 = null;
                        didMigrate = true;
                    }
                    if (MachineNumber != null && !String.IsNullOrWhiteSpace(MachineNumber))
                    {
                        tmpPdfSettings.MachineNumber = MachineNumber;
                        MachineNumber = null;
                        didMigrate = true;
                    }
                    // Unlike the strings above, the list only has to be non-null. An empty list
                    // still produces an empty ObservableList and raises didMigrate.
                    if (RecentOperators != null)
                    {
                        // The contents are copied into a new ObservableList, so the target does
                        // not share the deserialized List instance.
                        tmpPdfSettings.RecentOperators = new ObservableList<string>(RecentOperators);
                        RecentOperators = null;
                        didMigrate = true;
                    }
                }

                #endregion

                #region RegistrationSettings

                // The whole registration object is assigned first and the three single values
                // after it, so those three are the last writes to the target in this method.
                if (_settings[SettingsType.RegistrationSystem] is RegistrationSettings tmpRegistration)
                {
                    if (RegistrationZoneZoomToolSettings != null)
                    {
                        tmpRegistration.AssignAs(RegistrationZoneZoomToolSettings, StoreIn.System);
                        RegistrationZoneZoomToolSettings = null;
                        didMigrate = true;
                    }
                    // The ".Value" reads below are guarded by these null tests. Without them, a
                    // value absent from the file would throw InvalidOperationException.
                    if (WebMovementLimit_mm != null)
                    {
                        tmpRegistration.WebMovementLimit_mm = WebMovementLimit_mm.Value;
                        WebMovementLimit_mm = null;
                        didMigrate = true;
                    }
                    if (RegistrationSampleZoneUIWidth_mm != null)
                    {
                        tmpRegistration.RegistrationSampleZoneUIWidth_mm = RegistrationSampleZoneUIWidth_mm.Value;
                        RegistrationSampleZoneUIWidth_mm = null;
                        didMigrate = true;
                    }
                    if (RegistrationSampleZoneUIHeight_mm != null)
                    {
                        tmpRegistration.RegistrationSampleZoneUIHeight_mm = RegistrationSampleZoneUIHeight_mm.Value;
                        RegistrationSampleZoneUIHeight_mm = null;
                        didMigrate = true;
                    }
                }

                #endregion

                #region QLinkRewinderSettings

                // StoreIn.Machine is passed here, unlike the System target used for most other
                // objects.
                if (_settings[SettingsType.QLinkRewinder] is QLinkRewinderSettings tmpQLinkRewinder
                    && QLinkRewinderConfiguration != null)
                {
                    tmpQLinkRewinder.AssignAs(QLinkRewinderConfiguration, StoreIn.Machine);
                    QLinkRewinderConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region RollSettings

                // The target is reached through the IRollSettings interface. Two of its property
                // names differ from the legacy field names.
                if (_settings[SettingsType.Roll] is IRollSettings tmpRollSettings)
                {
                    if (MaximumNumberOfRepeatsPerRoll != null)
                    {
                        tmpRollSettings.MaxRepeatsPerRoll = MaximumNumberOfRepeatsPerRoll.Value;
                        MaximumNumberOfRepeatsPerRoll = null;
                        didMigrate = true;
                    }
                    if (MaxPhysicalRepeatHeight_mm != null)
                    {
                        tmpRollSettings.MaxPhysicalRepeatHeight_mm = MaxPhysicalRepeatHeight_mm.Value;
                        MaxPhysicalRepeatHeight_mm = null;
                        didMigrate = true;
                    }
                    if (MaximumNumberOfRepeatsOverflowAutoreset_sec != null)
                    {
                        tmpRollSettings.MaximumNumberOfRepeatsOverflowAutoresetSecondes = MaximumNumberOfRepeatsOverflowAutoreset_sec.Value;
                        MaximumNumberOfRepeatsOverflowAutoreset_sec = null;
                        didMigrate = true;
                    }

                }

                #endregion

                #region DefectQueueSettings

                if (_settings[SettingsType.GraphicalDefectQueue] is DefectQueueSettings tmpDefectQueueSettings
                    && DefectQueueConfiguration != null)
                {
                    tmpDefectQueueSettings.AssignAs(DefectQueueConfiguration, StoreIn.File);
                    DefectQueueConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region StripeCameraSettings

                // Same layout as the registration section: the whole object first, then the two
                // AOI integers, which can be migrated even when StripeCameraConfiguration is null.
                if (_settings[SettingsType.StripeCameraSettings] is StripeCameraSettings tmpStripeCameraSettings)
                {
                    if (StripeCameraConfiguration != null)
                    {
                        tmpStripeCameraSettings.AssignAs(StripeCameraConfiguration, StoreIn.System);
                        StripeCameraConfiguration = null;
                        didMigrate = true;
                    }
                    if (AoiStartOffset != null)
                    {
                        tmpStripeCameraSettings.AoiStartOffset = AoiStartOffset.Value;
                        AoiStartOffset = null;
                        didMigrate = true;
                    }
                    if (AoiExpansionSize != null)
                    {
                        tmpStripeCameraSettings.AoiExpansionSize = AoiExpansionSize.Value;
                        AoiExpansionSize = null;
                        didMigrate = true;
                    }
                }

                #endregion

                #region HardwareSettings

                // Up to six legacy members feed HardwareSettings, and each one counts as a
                // migration on its own.
                if (_settings[SettingsType.Hardware] is HardwareSettings tmpHardwareSettings)
                {
                    if (TraversingCameraExpected != null)
                    {
                        tmpHardwareSettings.TraversingCameraExpected = TraversingCameraExpected.Value;
                        TraversingCameraExpected = null;
                        didMigrate = true;
                    }
                    if (EncoderResolution_mm != null)
                    {
                        tmpHardwareSettings.EncoderResolution_mm = EncoderResolution_mm.Value;
                        EncoderResolution_mm = null;
                        didMigrate = true;
                    }
                    if (StripeCamera_EncoderResolution_multiplier != null)
                    {
                        tmpHardwareSettings.StripeCamera_EncoderResolution_multiplier = StripeCamera_EncoderResolution_multiplier.Value;
                        StripeCamera_EncoderResolution_multiplier = null;
                        didMigrate = true;
                    }
                    if (I2CRegisterAddress != null)
                    {
                        tmpHardwareSettings.I2CRegisterAddress = I2CRegisterAddress.Value;
                        I2CRegisterAddress = null;
                        didMigrate = true;
                    }
                    // Only the four light-presence flags are taken from the hardware definition.
                    // Its other contents are dropped together with this instance.
                    if (HardwareDefinition != null)
                    {
                        tmpHardwareSettings.HasMainBackLight = HardwareDefinition.HasMainBackLight;
                        tmpHardwareSettings.HasMainBackLight2 = HardwareDefinition.HasMainBackLight2;
                        tmpHardwareSettings.HasMainFrontLight = HardwareDefinition.HasMainFrontLight;
                        tmpHardwareSettings.HasMainUVLight = HardwareDefinition.HasMainUVLight;
                        HardwareDefinition = null;
                        didMigrate = true;
                    }
                    // The serial number is cleared and flagged without being written to
                    // HardwareSettings. The existing note names the file the field relates to.
                    if (CameraSerialNumberOfTraversingCamera != null)
                    {
                        CameraSerialNumberOfTraversingCamera = null; //From IDSCameraSettings.cs
                        didMigrate = true;
                    }
                }

                #endregion

                #region nqWebViewingSettings

                // The value is copied only when the file held a value, so an explicit false still
                // reaches AllowAlt1WebViewing.
                if (_settings[SettingsType.WebViewing] is WebViewingSettings tmpWebViewingSettings
                    && HasAlt1WebViewing != null)
                {
                    tmpWebViewingSettings.AllowAlt1WebViewing = HasAlt1WebViewing.Value;
                    HasAlt1WebViewing = null;
                    didMigrate = true;
                }

                #endregion

                #region IUserIOSettings

                // Units flag and language are independent, and either can migrate without the
                // other.
                if (_settings[SettingsType.UserIO] is IUserIOSettings tmpUserIOSettings)
                {
                    if (bMetric != null)
                    {
                        tmpUserIOSettings.Metric = bMetric.Value;
                        bMetric = null;
                        didMigrate = true;
                    }
                    if (CurrentLanguage != null)
                    {
                        tmpUserIOSettings.CurrentLanguage = CurrentLanguage.Value;
                        CurrentLanguage = null;
                        didMigrate = true;
                    }
                }

                #endregion

                #region IEnvironmentSettings

                if (_settings[SettingsType.Environment] is IEnvironmentSettings tmpEnvironmentSettings)
                {
                    // Only the whitespace test guards this string, which also covers null.
                    if (!String.IsNullOrWhiteSpace(ShutDownCommandString))
                    {
                        tmpEnvironmentSettings.ShutDownCommandString = ShutDownCommandString;
                        ShutDownCommandString = null;
                        didMigrate = true;
                    }
                    if (SaveTicks != null)
                    {
                        tmpEnvironmentSettings.SaveTicks = SaveTicks.Value;
                        SaveTicks = null;
                        didMigrate = true;
                    }
                    
                }

                #endregion

                #region IUISettings

                // The colour name moves only when it has visible content. The UI target is looked
                // up first, so a blank name with a valid target does nothing.
                if (_settings[SettingsType.UI] is IUISettings tmpUISettings
                    && !String.IsNullOrWhiteSpace(VisualSettingsZoomRectangleColorName))
                {
                    tmpUISettings.ZoomRectangleColorName = VisualSettingsZoomRectangleColorName;
                    VisualSettingsZoomRectangleColorName = null;
                    didMigrate = true;
                }
                
                #endregion

                #region ICameraSettings

                // Nine separate camera values are moved into ICameraSettings, each under the same
                // name it had in the file.
                if (_settings[SettingsType.Camera] is ICameraSettings tmpCameraSettings)
                {
                    if (ApplyMirroringOnCamera != null)
                    {
                        tmpCameraSettings.ApplyMirroringOnCamera = ApplyMirroringOnCamera.Value;
                        ApplyMirroringOnCamera = null;
                        didMigrate = true;
                    }
                    if (BlackLevelModeAuto != null)
                    {
                        tmpCameraSettings.BlackLevelModeAuto = BlackLevelModeAuto.Value;
                        BlackLevelModeAuto = null;
                        didMigrate = true;
                    }
                    if (BlackLevelOffset != null)
                    {
                        tmpCameraSettings.BlackLevelOffset = BlackLevelOffset.Value;
                        BlackLevelOffset = null;
                        didMigrate = true;
                    }
                    if (VisionInterfaceEnabled != null)
                    {
                        tmpCameraSettings.VisionInterfaceEnabled = VisionInterfaceEnabled.Value;
                        VisionInterfaceEnabled = null;
                        didMigrate = true;
                    }
                    if (EnableStripeCamerasMissingTriggerDetection != null)
                    {
                        tmpCameraSettings.EnableStripeCamerasMissingTriggerDetection = EnableStripeCamerasMissingTriggerDetection.Value;
                        EnableStripeCamerasMissingTriggerDetection = null;
                        didMigrate = true;
                    }
                    if (NumberOfMissingTriggerAsEmergencyError != null)
                    {
                        tmpCameraSettings.NumberOfMissingTriggerAsEmergencyError = NumberOfMissingTriggerAsEmergencyError.Value;
                        NumberOfMissingTriggerAsEmergencyError = null;
                        didMigrate = true;
                    }
                    if (CameraThreadPriority != null)
                    {
                        tmpCameraSettings.CameraThreadPriority = CameraThreadPriority.Value;
                        CameraThreadPriority = null;
                        didMigrate = true;
                    }
                    if (CombineStripes != null)
                    {
                        tmpCameraSettings.CombineStripes = CombineStripes.Value;
                        CombineStripes = null;
                        didMigrate = true;
                    }
                    // Like the other strings, BayerFilter must contain a non-whitespace character
                    // before it is moved.
                    if (BayerFilter != null && !String.IsNullOrWhiteSpace(BayerFilter))
                    {
                        tmpCameraSettings.BayerFilter = BayerFilter;
                        BayerFilter = null;
                        didMigrate = true;
                    }
                }

                #endregion

                #region  IInspectionSettings

                // Canny choice, erosion flag and repeat count each migrate on their own when
                // non-null.
                if (_settings[SettingsType.Inspection] is IInspectionSettings tmpInspectionSettings)
                {
                    if (CannyImplementationUsed != null)
                    {
                        tmpInspectionSettings.CannyImplementationUsed = CannyImplementationUsed.Value;
                        CannyImplementationUsed = null;
                        didMigrate = true;
                    }
                    if (Use24V8Erosion != null)
                    {
                        tmpInspectionSettings.Use24V8Erosion = Use24V8Erosion.Value;
                        Use24V8Erosion = null;
                        didMigrate = true;
                    }
                    if (RepeatsInReferenceImage != null)
                    {
                        tmpInspectionSettings.RepeatsInReferenceImage = RepeatsInReferenceImage.Value;
                        RepeatsInReferenceImage = null;
                        didMigrate = true;
                    }
                }

                #endregion

                #region CameraBufferOverloadHandlerSettings
                
                // The field has the same name as the target type, so the "is" pattern tests
                // against the type and the null test checks the field.
                if (_settings[SettingsType.CameraBufferOverload] is CameraBufferOverloadHandlerSettings tmpCameraBufferOverloadHandlerSettings
                    && CameraBufferOverloadHandlerSettings != null)
                {
                    tmpCameraBufferOverloadHandlerSettings.AssignAs(CameraBufferOverloadHandlerSettings, StoreIn.System);
                    CameraBufferOverloadHandlerSettings = null;
                    didMigrate = true;
                }

                #endregion

                #region StrobeIlluminationSettings

                // The null test is covered by IsNullOrWhiteSpace as well, so the condition is
                // effectively "StrobeMode has visible content".
                if (_settings[SettingsType.Lightning] is StrobeIlluminationSettings tmpStrobeIlluminationSettings
                    && StrobeMode != null
                    && !String.IsNullOrWhiteSpace(StrobeMode))
                {
                    tmpStrobeIlluminationSettings.StrobeMode = StrobeMode;
                    StrobeMode = null;
                    didMigrate = true;
                }

                #endregion

                #region IAutoWasteSettings

                // Five values are copied by hand, and AutoWasteSelection is renamed to
                // AutoWasteMode. Other members of WasteConfiguration are not carried over.
                if (_settings[SettingsType.AutoWaste] is IAutoWasteSettings tmpAutoWasteSettings
                    && WasteConfiguration != null)
                {
                    tmpAutoWasteSettings.AutoWasteMode = WasteConfiguration.AutoWasteSelection;
                    tmpAutoWasteSettings.MinFastWebModeSpeed_m_per_min = WasteConfiguration.MinFastWebModeSpeed_m_per_min;
                    tmpAutoWasteSettings.ActivationCount = WasteConfiguration.ActivationCount;
                    tmpAutoWasteSettings.SampleDistance = WasteConfiguration.SampleDistance;
                    tmpAutoWasteSettings.StoreSamples = WasteConfiguration.StoreSamples;
                    WasteConfiguration = null;
                    didMigrate = true;
                }
                #endregion

                #region SnapshotRecordingSettings

                if (_settings[SettingsType.SnapshotRecordingSettings] is SnapshotRecordingSettings tmpSnapshotRecordingSettings
                    && SnapshotRecordingConfiguration != null)
                {
                    tmpSnapshotRecordingSettings.AssignAs(SnapshotRecordingConfiguration, StoreIn.System);
                    SnapshotRecordingConfiguration = null;
                    didMigrate = true;
                }

                #endregion

                #region EagleView

                // This section does not depend on a single target type. Each of the five
                // sub-object assignments checks its own target, and didMigrate is set whenever
                // TraversingCameraConfiguration was present.
                if (TraversingCameraConfiguration != null)
                {
                    // The LED offsets are distributed only when both arrays exist. Otherwise the
                    // loops are skipped and SyncLeds keeps whatever arrays it has.
                    if (TraversingCameraConfiguration.SyncLeds.LedX != null && TraversingCameraConfiguration.SyncLeds.LedY != null)
                    {
                        // This lookup goes through ServiceExtensions.Settings rather than the
                        // _settings reference used everywhere else, and reads the Values of the
                        // scan-mode inspection collection.
                        var inspectionSettingsValues = (ServiceExtensions.Settings[SettingsType.ScanModeInspectionSettingsCollection] as ScanModeInspectionSettings).Values;

                        // Every scan-mode inspection setting gets the same offsets.
                        foreach (var scanModeInspectionSetting in inspectionSettingsValues)
                        {
                            // Copies element by element into the existing offset arrays. For
                            // example, a LedX of length 3 writes indices 0, 1 and 2 of
                            // TraversingCameraSyncLedOffsetX and leaves any higher indices as they
                            // were.
                            for (int i = 0; i < TraversingCameraConfiguration.SyncLeds.LedX.Length; i++)
                            {
                                scanModeInspectionSetting.TraversingCameraSyncLedOffsetX[i] = TraversingCameraConfiguration.SyncLeds.LedX[i];
                            }

                            for (int i = 0; i < TraversingCameraConfiguration.SyncLeds.LedY.Length; i++)
                            {
                                scanModeInspectionSetting.TraversingCameraSyncLedOffsetY[i] = TraversingCameraConfiguration.SyncLeds.LedY[i];
                            }
                        }
                        // Both arrays are nulled before SyncLeds is handed to AssignAs below, so
                        // the offsets are not carried into the sync-LED settings along with it;
                        // they are now held per scan mode instead.
                        TraversingCameraConfiguration.SyncLeds.LedX = null;
                        TraversingCameraConfiguration.SyncLeds.LedY = null;                        
                    }

                    if (_settings[SettingsType.EagleViewViewWindowSettings] is EagleViewViewWindowSettings tmpViewWindow)
                    {
                        // Each sub-object is assigned only if its own target type is available. A
                        // missing target skips that sub-object without affecting the other four.
                        tmpViewWindow.AssignAs(TraversingCameraConfiguration.ViewWindow, StoreIn.System);
                    }
                    if (_settings[SettingsType.EagleViewCameraImageSettings] is EagleViewCameraImageSettings tmpCameraImage)
                    {
                        tmpCameraImage.AssignAs(TraversingCameraConfiguration.CameraImage, StoreIn.System);
                    }
                    if (_settings[SettingsType.EagleViewStepperMotorSettings] is EagleViewStepperMotorSettings tmpStepperMotor)
                    {
                        tmpStepperMotor.AssignAs(TraversingCameraConfiguration.StepperMotor, StoreIn.System);
                    }
                    if (_settings[SettingsType.EagleViewSyncLedsSettings] is EagleViewSyncLedsSettings tmpSyncLeds)
                    {
                        tmpSyncLeds.AssignAs(TraversingCameraConfiguration.SyncLeds, StoreIn.System);
                    }
                    if (_settings[SettingsType.EagleViewUserInterfaceSettings] is EagleViewUserInterfaceSettings tmpUserInterface)
                    {
                        tmpUserInterface.AssignAs(TraversingCameraConfiguration.UserInterface, StoreIn.System);
                    }
                    //This is not efficient, but makes sense to keep TubeHardware independent of Configuration service-classes.
                    //<--
                    AuxiliaryFunctions.Reflection.AssignFromOther(TraversingCameraConfiguration.ViewWindow, _settings[SettingsType.EagleViewViewWindowSettings]);
                    // Like the ViewWindow call above it, these run after all five AssignAs calls
                    // and without type checks, passing each legacy sub-object together with
                    // whatever the settings indexer returns for the matching type.
                    AuxiliaryFunctions.Reflection.AssignFromOther(TraversingCameraConfiguration.CameraImage, _settings[SettingsType.EagleViewCameraImageSettings]);
                    AuxiliaryFunctions.Reflection.AssignFromOther(TraversingCameraConfiguration.StepperMotor, _settings[SettingsType.EagleViewStepperMotorSettings]);
                    AuxiliaryFunctions.Reflection.AssignFromOther(TraversingCameraConfiguration.SyncLeds, _settings[SettingsType.EagleViewSyncLedsSettings]);
                    AuxiliaryFunctions.Reflection.AssignFromOther(TraversingCameraConfiguration.UserInterface, _settings[SettingsType.EagleViewUserInterfaceSettings]);
                    //-->

                    TraversingCameraConfiguration = null;
                    // Raised even if none of the five targets matched, because
                    // TraversingCameraConfiguration was non-null and has just been cleared.
                    didMigrate = true;
                }

                #endregion

                #endregion

                #region Migrate settings from other settings

                // Gain values from the camera-specific fields go to IDSCameraSettings as string
                // lists produced by ToStringList.
                if(_settings[SettingsType.IDSCameraSettings] is IDSCameraSettings idsCameraSettings)
                {
                    if (CameraMasterGains != null)
                    {
                        // CameraMasterGains alone gates both conversions. Neither array field is
                        // nulled here, unlike in the other sections.
                        idsCameraSettings.MasterGains = CameraMasterGains.ToStringList();
                        idsCameraSettings.GainBoosts = CameraGainBoosts.ToStringList();
                        didMigrate = true;
                    }
                }

                #endregion
            }

            // True if any section above moved at least one value. HandleObsoleteSettings passes
            // this flag on to its caller.
            return didMigrate;
        }

        #endregion
    }

    #endregion
}
