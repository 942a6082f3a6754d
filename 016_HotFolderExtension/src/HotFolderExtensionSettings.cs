/*
 * Holds the hot-folder extension's configuration with its defaults and builds names for backup
 * copies. Assign copies every property from another instance of the same class and ignores any
 * other object. GetBackupFile derives a free, timestamped path, either in BackupFolder or in a
 * CommunicationBackup folder next to the file.
 */
using JalbeNix.ServiceRegistry;
using System;
using System.Collections.Generic;
using System.IO;

using System.Xml.Serialization;
using TubeContracts.Configuration;

namespace HotFolderExtension
{
    [StoreIn(StoreIn.Local)]
    class HotFolderExtensionSettings : ISettings, IHotFolderExtensionSettings
    {
        const string BACKUP_SUB_FOLDER = "CommunicationBackup";
        const string FOLDER = @"c:\RENLATIXHotFolder";
        /// <summary>
        /// The default backup location is the CommunicationBackup subfolder of the default hot
        /// folder. Setting Folder does not change BackupFolder.
        /// </summary>
        static string BACKUP_FOLDER => Path.Combine(FOLDER, BACKUP_SUB_FOLDER);

        public string Folder { get; set; } = FOLDER;
        public string BackupFolder { get; set; } = BACKUP_FOLDER;
        public bool CleanHotFolderOnStartup { get; set; } = true;
        public bool StoreCommunicationBackup { get; set; }
        public bool SynchronizeClients { get; set; } = true;
        public int SynchronizationTimeoutSeconds { get; set; } = 5;
        public bool RunAsMaster { get; set; } = false;
        public List<string> ClientFolders { get; set; } = new List<string>();
        public CommunicationMode CommunicationMode { get; set; } = CommunicationMode.Disabled;
        public string HostName { get; set; } = "localhost";
        public int Port { get; set; } = 12345;
        public string ApiKey { get; set; } = "0815";
        public bool EnableRestConsoleLogging { get; set; } = false;

        public string GetBackupFile(string filename, bool preservePath = false)
        {
            var dir = BackupFolder;

            // With preservePath, the backup goes into a CommunicationBackup folder beside the
            // original file instead of into BackupFolder.
            if (preservePath)
                dir = Path.Combine(Path.GetDirectoryName(filename), BACKUP_SUB_FOLDER);

            string newFileNamePre = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "_" + Path.GetFileName(filename));
            var s_FilenameSuffix = 1;
            // Probes until a name is free. If '<stamp>_X.json' exists, it tries
            // '<stamp>_1_X.json', then '<stamp>_2_X.json', and so on. The stamp is re-read on each
            // try, so it can move on to the next second.
            while (File.Exists(newFileNamePre))
            {
                newFileNamePre = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd-HHmmss") + string.Format("_{0}_", s_FilenameSuffix++) + Path.GetFileName(filename));
            }

            // Only a path is returned; nothing is created or copied here.
            return newFileNamePre;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public IEnumerable<SettingsType> Types
        {
            get
            {
                return new SettingsType[] { TubeContracts.SettingsTypes.HotFolderExtension };
            }
        }

        public void Assign(object other)
        {
            var otherSettings = other as HotFolderExtensionSettings;

            if (otherSettings != null)
            {
                Folder = otherSettings.Folder;
                BackupFolder = otherSettings.BackupFolder;
                StoreCommunicationBackup = otherSettings.StoreCommunicationBackup;
                CleanHotFolderOnStartup = otherSettings.CleanHotFolderOnStartup;
                // ClientFolders takes over the other instance's list object, so later changes to
                // that list show up in both instances.
                ClientFolders = otherSettings.ClientFolders;
                RunAsMaster = otherSettings.RunAsMaster;
                SynchronizeClients = otherSettings.SynchronizeClients;
                SynchronizationTimeoutSeconds = otherSettings.SynchronizationTimeoutSeconds;
                CommunicationMode = otherSettings.CommunicationMode;
                HostName = otherSettings.HostName;
                Port = otherSettings.Port;
                EnableRestConsoleLogging = otherSettings.EnableRestConsoleLogging;
                ApiKey = otherSettings.ApiKey;
            }
        }
    }
}
