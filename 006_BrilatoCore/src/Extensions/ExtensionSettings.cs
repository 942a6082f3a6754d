/*
 * Settings entry for the Extension type: it lists enabled extension names, tests assembly file
 * names against them and provides a template.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using TubeContracts.Configuration;
using TubeContracts.IO;
using TubeContracts.Pattern;
using JalbeNix.Serialization.Xml;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core.Extensions
{
    [StoreIn(StoreIn.CompanyFolder)]
    [ObsoleteFileName(@"Core_Extensions_ExtensionSettings.xml")]
    public class ExtensionSettings : NotifyPropertyChanged, ISettings
    {
        public IEnumerable<SettingsType> Types => new[] { SettingsType.Extension };

        /// <summary>
        /// Strips the directory and everything from the first dot, e.g.
        /// C:\x\HotFolder.TubeExtension.dll gives "HotFolder". A name starting with a dot is kept
        /// whole. The match is case-sensitive.
        /// </summary>
        public bool Contains(string file)
        {
            file = Path.GetFileName(file);
            var index = file.IndexOf('.');

            if (index > 0)
            {
                file = file.Substring(0, index);
            }

            return EnabledExtensions.Contains(file);
        }

        [XmlSerializeNonPublic]
        public ObservableCollection<string> EnabledExtensions { get; private set; } = new ObservableCollection<string>();

        /// <summary>
        /// Template with only HotFolder enabled, saved as an example when no settings exist.
        /// </summary>
        public static ExtensionSettings GetTemplate()
        {
            return new ExtensionSettings
            {
                EnabledExtensions = { "HotFolder" }
            };
        }
    }
}
