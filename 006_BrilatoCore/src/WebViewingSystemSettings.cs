/*
 * Reads the old system-wide web viewing file from the config directory and moves its values into
 * the registered WebViewingSettings. HandleObsolete copies the NORMAL and ALT1 sets and the ALT1
 * permission, then deletes the old file, so later calls find nothing to migrate. Apart from that
 * method, the class only serves as the shape the old XML file is read into.
 */
using System;
using System.ComponentModel;
using System.IO;
using AuxiliaryFunctions.IO;
using Brilato.Core.InspectionConfig;
using TubeContracts.Configuration;
using TubeContracts.IO;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace Brilato.Core
{
    [Obsolete("Use WebViewingSettings instead")]
    public class WebViewingSystemSettings
    {
        private bool m_AllowAlt1WebViewing;

        /// <summary>
        /// Returns true only when the old file was read and migrated; an unreadable file, or one read
        /// while no web viewing settings are registered, is left in place and false is returned.
        /// </summary>
        internal static bool HandleObsolete()
        {
            string fileName = Path.Combine(Directories.PathConfig, "WebViewingSystemSettings.xml");
            if (File.Exists(fileName))
            {
                // A null result skips the migration and leaves the file in place.
                WebViewingSystemSettings obsolete = nqSafeSerializationWrapper.DeserializeFromFileOrDefault<WebViewingSystemSettings>(Directories.PathConfig, "WebViewingSystemSettings.xml", 1);
                if (obsolete != null)
                {
                    WebViewingSettings webViewingSettings = JalbeNix.ServiceRegistry.ServiceExtensions.Settings[SettingsType.WebViewing] as WebViewingSettings;
                    if (webViewingSettings != null)
                    {
                        webViewingSettings.AssignAs(webViewingSettings, StoreIn.System);
                        // Each named set is taken over only when the old file contains it; a
                        // missing set leaves that set's current values untouched.
                        nqWebViewingSetting normal = obsolete.Settings["NORMAL"];
                        if (normal != null)
                        {
                            AuxiliaryFunctions.Reflection.AssignFromOther(normal, webViewingSettings["NORMAL"]);
                        }
                        nqWebViewingSetting alt1 = obsolete.Settings["ALT1"];
                        if (alt1 != null)
                        {
                            AuxiliaryFunctions.Reflection.AssignFromOther(alt1, webViewingSettings["ALT1"]);
                        }
                        // The ALT1 permission is copied whether or not an ALT1 set was present.
                        webViewingSettings.AllowAlt1WebViewing = obsolete.AllowAlt1WebViewing;
                        // The file is deleted only after all values are copied, so an exception
                        // above leaves it for the next attempt.
                        File.Delete(fileName);
                        return true;
                    }
                }
            }
            return false;
        }

        public bool AllowAlt1WebViewing
        {
            get => m_AllowAlt1WebViewing;
            set
            {
                // Only stores the value; no change notification is raised here.
                if (value != m_AllowAlt1WebViewing)
                {
                    m_AllowAlt1WebViewing = value;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts non-null, so a freshly constructed instance can be indexed before anything is
        /// assigned.
        /// </summary>
        public nqWebViewingSettings Settings { get; set; } = new nqWebViewingSettings();

        public WebViewingSystemSettings()
        {
        }
    }
}
