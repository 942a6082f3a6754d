/*
 * Migrates a legacy IlluminationSettings.xml file. When the file exists and deserializes, its
 * EAGLEVIEW and DEFAULT entries are each passed, together with the matching registered controller
 * settings object, to Reflection.AssignFromOther. The file is then deleted, and HandleObsolete
 * reports true only in that case.
 */
using Brilato.Core.InspectionConfig;
using JalbeNix.ServiceRegistry;
using System;
using AuxiliaryFunctions;
using TubeContracts;
using TubeContracts.Configuration;
using System.IO;
using System.Xml.Serialization;

namespace Brilato.Core
{
    [Obsolete("Use nqIlluminationSetting instead")]
    public class nqIlluminationSettings : nqBaseInspectionSettings<nqIlluminationSetting>
    {
        public const string DefaultSettingsName = "DEFAULT";
        public const string EagleViewSettingsName = "EAGLEVIEW";

        internal static bool HandleObsolete(string folderName)
        {
            var filePath = Path.Combine(folderName, "IlluminationSettings.xml");
            if(File.Exists(filePath))
            {
                var settings = nqSafeSerializationWrapper.DeserializeFromFileOrDefault<nqIlluminationSettings>(folderName, "IlluminationSettings.xml", 1);
                if(null != settings)
                {
                    var eagleViewControllerSettings = ServiceExtensions.Settings[SettingsType.ControllerEagleView] as nqIlluminationSetting;
                    nqIlluminationSetting evSettings;
                    // Each entry is handled on its own, so a missing key or unregistered settings
                    // object skips only that entry.
                    if (null != eagleViewControllerSettings && settings.TryGetValue(EagleViewSettingsName, out evSettings))
                    {
                        Reflection.AssignFromOther(evSettings, eagleViewControllerSettings, Array.Empty<string>());
                    }
                    var tubeControllerSettings = ServiceExtensions.Settings[SettingsType.Controller] as nqIlluminationSetting;
                    nqIlluminationSetting tcSettings;
                    if (null != tubeControllerSettings && settings.TryGetValue(DefaultSettingsName, out tcSettings))
                    {
                        Reflection.AssignFromOther(tcSettings, tubeControllerSettings, Array.Empty<string>());
                    }
                    // The file is deleted even when neither key was found or no controller
                    // settings are registered, so a later call finds no file and returns false.
                    File.Delete(filePath);
                    return true;
                }
            }
            // Reached when the file is absent or deserialization yields null, and the file is left
            // in place.
            return false;
        }
    }
}
