/*
 * Saves and loads settings objects as XML files under the config directory, or under the assembly
 * directory when the config directory does not exist. Both directions use XML version 1.
 * Exceptions raised inside their try blocks are logged as warnings and not rethrown.
 */
using NLog;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.IO;
using JalbeNix.Serialization.Xml;
using TubeSystem;

namespace Brilato.Core.SystemSettings.QLink
{
    static class ISerializableSettingExtension
    {
        /// <summary>
        /// Resolves the file name against the config directory if it exists, else against the
        /// assembly directory; the existence check runs on every call.
        /// </summary>
        static private string GetFilePath(string fileName)
        {
            string directory = nqDirectory.pathNycamConfig;
            string useThisPath = Directory.Exists(directory) ? directory : nqDirectory.AssemblyDirectory;
            return Path.Combine(useThisPath, fileName);
        }

        internal static void SaveToDynamicLocation<T>(this ISerializableSetting me, string fileName)
        {
            string filepath = GetFilePath(fileName);
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            try
            {
                CustomXmlSerializer.SerializeToFile(me, filepath, xmlVersion: 1, Header: "T", version: nqTubeScanVersion.TubeScanVersion, optionsForFileStream: FileOptions.WriteThrough);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Warn(ex, "Could not save settings file to {0}", filepath);
            }
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, both for a blank file name and
        /// for any read or parse failure, so callers must handle that result.
        /// </summary>
        internal static T LoadFromDynamicLocation<T>(this ISerializableSetting me, string fileName)
        {
            var settings = default(T);
            if (string.IsNullOrWhiteSpace(fileName))
                return settings;

            string filepath = GetFilePath(fileName);

            try
            {
                settings = CustomXmlDeserializer.DeserializeTypeFile<T>(filepath, 1);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Warn(ex, "Error reading {0}. Used default configuration values instead.", filepath);
            }

            return settings;
        }
    }
}
