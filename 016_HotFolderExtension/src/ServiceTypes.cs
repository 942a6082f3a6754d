/*
 * Gives the hot folder code its own constant names for registry keys, each an alias of a
 * ServiceType or SettingsType value, so lookups elsewhere read through these names.
 */
using JalbeNix.ServiceRegistry;

namespace HotFolderExtension
{
    // The registry entries the hot folder registers and looks up.

    static class HotFolderExtensionService
    {
        public const ServiceType SERVICE_TYPE = ServiceType.HotFolderMaster;
        /// <summary>
        /// Flush in MasterRequestSerializerQueue looks up its settings under this key and falls
        /// back to a 5 second timeout when none are found.
        /// </summary>
        public const SettingsType SETTINGS_TYPE = SettingsType.Hotfolder;
    }

    static class SpecialtyFunctionService
    {
        public const ServiceType SERVICE_TYPE = ServiceType.Lane;
    }

    static class TubeTypes
    {
        /// <summary>
        /// Roll counter settings sit under SettingsType.Roll, while the counter read service is
        /// ServiceType.RollCounter.
        /// </summary>
        public const SettingsType RollCounterSettings = SettingsType.Roll;
        public const ServiceType InspectionService = ServiceType.Inspection;
        public const ServiceType CameraInfo = ServiceType.CameraInfo;
    }

    static class BrilatoTypes
    {
        public const ServiceType StatusMessage = ServiceType.StatusMessage;
        public const ServiceType StorageService = ServiceType.Storage;
        public const ServiceType IRollCounterReadService = ServiceType.RollCounter;
    }
}
