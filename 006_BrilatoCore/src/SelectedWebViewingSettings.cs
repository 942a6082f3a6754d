using System;
using System.IO;
using Brilato.Core.InspectionConfig;
using TubeContracts.Configuration;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core
{
    [Obsolete("Use WebViewingSettings instead")]
    public class SelectedWebViewingSettings
    {
        /// <summary>
        /// Returns true whenever the old file exists, even if it could not be read; the file is
        /// deleted only when it was read and taken over into the registered web viewing settings.
        /// </summary>
        internal static bool HandleObsolete(string jobFolder)
        {
            string fileName = Path.Combine(jobFolder, "SelectedWebViewingSettings.xml");
            if (File.Exists(fileName))
            {
                SelectedWebViewingSettings obsolete = nqSafeSerializationWrapper.DeserializeFromFileOrDefault<SelectedWebViewingSettings>(jobFolder, "SelectedWebViewingSettings.xml", 1);
                if (obsolete != null)
                {
                    WebViewingSettings webViewingSettings = Settings[SettingsType.WebViewing] as WebViewingSettings;
                    if (webViewingSettings != null)
                    {
                        // Only the selected set name is carried over from the old file.
                        webViewingSettings.SelectedSettingsKey = obsolete.CurrentSettingsSet;
                        File.Delete(fileName);
                    }
                }
                return true;
            }
            return false;
        }

        public string CurrentSettingsSet { get; set; }

        public SelectedWebViewingSettings()
        {
        }
    }
}
