/*
 * Persisted local settings holding the names of enabled extensions, with a membership test that
 * matches a file path against those names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalbeNix.ServiceRegistry;

namespace Brilato.Core.ExtensionManager
{
    [StoreIn(StoreIn.LOCAL_SETTINGS)]
    [ObsoleteFileName("Core_Extensions_ExtensionSettings.xml")]
    public class ExtensionSettings : ISettings
    {
        public List<string> EnabledExtensions = new List<string>();

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<SettingsType> Types => new[] { SettingsType.ExtensionSettings };

        public void Assign(object other)
        {
            if (other is ExtensionSettings o)
            {
                // Copies into a new list, so later edits to either instance's list do not reach
                // the other; an argument of any other type is ignored.
                this.EnabledExtensions = new List<string>(o.EnabledExtensions);
            }
        }

        /// <summary>
        /// Strips the directory and everything from the first dot, so "plugins/Foo.Ext.dll" is
        /// looked up as "Foo"; a name starting with a dot is kept whole, and the match is
        /// case-sensitive.
        /// </summary>
        public bool Contains(string file)
        {
            file = Path.GetFileName(file);
            int i = file.IndexOf('.');
            if (i > 0)
                file = file.Substring(0, i);
            return this.EnabledExtensions.Contains(file);
        }
    }
}
