using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AuxiliaryFunctions.IO;

namespace AuxiliaryFunctions.Configuration
{
    /// <summary>
    /// Backups of the settings folder. A backup is a copy of the folder in
    /// Directories.PathConfigArchive named "&lt;yyyy-MM-dd_HH-mm-ss&gt;_&lt;suffix&gt;", with the
    /// settings version in its file Version.txt.
    /// </summary>
    public static class SettingsControl
    {
        private const string VersionFileName = "Version.txt";
        private const string DateFormat = "yyyy-MM-dd_HH-mm-ss";

        /// <summary>
        /// Copies the backup over the live settings; files the backup lacks stay.
        /// </summary>
        public static void UpdateConfig(string sourceDirectory, string targetDirectory)
        {
            CopyDirectory(sourceDirectory, targetDirectory);
        }

        /// <summary>
        /// The backups in the given folder, newest first; none when the folder is missing.
        /// </summary>
        public static List<ConfigRow> GetBackupConfigs(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return new List<ConfigRow>();
            }
            return Directory.GetDirectories(directory).Select(path =>
            {
                var name = Path.GetFileName(path);
                var dated = DateTime.TryParseExact(name.Substring(0, Math.Min(name.Length, DateFormat.Length)), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
                return new ConfigRow
                {
                    Path = Path.GetFullPath(path),
                    Type = dated ? name.Substring(DateFormat.Length).TrimStart('_') : name,
                    Version = GetVersion(path, false),
                    Date = dated ? date : Directory.GetLastWriteTime(path)
                };
            }).OrderByDescending(row => row.Date).ToList();
        }

        /// <summary>
        /// Saves a copy of the settings folder as a new backup.
        /// </summary>
        public static void SaveConfig(string configDirectory, string version, string suffix)
        {
            var name = DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                name += "_" + suffix.Trim();
            }
            var backup = Path.Combine(Directories.PathConfigArchive, name);
            CopyDirectory(configDirectory, backup);
            File.WriteAllText(Path.Combine(backup, VersionFileName), version);
        }

        /// <summary>
        /// The settings version written with the folder; without one, the program's version when
        /// <paramref name="programVersionIfNone"/> is set, else an empty string.
        /// </summary>
        public static string GetVersion(string configDirectory, bool programVersionIfNone)
        {
            var file = Path.Combine(configDirectory, VersionFileName);
            if (File.Exists(file))
            {
                return File.ReadAllText(file).Trim();
            }
            return programVersionIfNone ? typeof(SettingsControl).Assembly.GetName().Version.ToString() : string.Empty;
        }

        public static void DeleteConfig(string path)
        {
            Directory.Delete(path, true);
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
            }
        }
    }
}
