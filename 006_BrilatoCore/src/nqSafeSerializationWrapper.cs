/*
 * Loads XML settings files with a fallback to a backup copy, and writes them with an optional
 * backup. Each load first reads the primary file through CustomXmlDeserializer. On success it asks
 * BackupFileHandler to create a backup and returns the object. On failure it reads the same file
 * name from BackupDirectory and, if that gives an object, restores the backup over the primary.
 * The two load overloads differ only when no usable backup exists: the generic one falls back to
 * defaults or throws, while the type-based one returns null or rethrows.
 */
using JalbeNix.Serialization;
using JalbeNix.Serialization.Xml;
using System;
using System.IO;
using NLog;

namespace Brilato.Core
{
    /// <summary>
    /// Further encapsulates nyqSerializer methods, adding exception handling and safe handling of common cases
    /// </summary>
    public static class nqSafeSerializationWrapper
    {
        /// <summary>
        /// Shared by every method here; failures that are caught are logged as warnings or info
        /// rather than reported to the caller.
        /// </summary>
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Needs a parameterless constructor. Returns the primary object, or else the backup
        /// object, or else default values when no backup file exists. It throws
        /// BackupFileRestoreFailedException when a backup file exists but cannot be read.
        /// </summary>
        public static T DeserializeFromFileOrDefault<T>(string directory, string fileName, int maxSupportedVer)
            where T : class, new()
        {
            T configFromFile = default(T);
            // Built before any read so that BackupFilePath and BackupDirectory are available to
            // the fallback steps below.
            var backupFileHandler = new BackupFileHandler(directory, fileName);
            try
            {
                // Any exception is only logged, so configFromFile stays null and control falls
                // through to the backup path.
                configFromFile = CustomXmlDeserializer.DeserializeFromFileOrNull<T>(directory, fileName, maxSupportedVer);
            }
            catch (Exception e)
            {
                log.Warn(e, "Couldn't deserialize {0}\\{1}", directory, fileName);
            }
            
            if (configFromFile != null)
            {
                try
                {
                    // A failed backup is only logged; the object just read from the primary file
                    // is still returned.
                    backupFileHandler.CreateBackupFile();
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "Error creating backup file for {0}\\{1}",directory, fileName);
                }
                return configFromFile; //file unmodified
            }

            // Without a backup file, the result comes from DeserializeFromFileOrDefault on the
            // same primary file rather than from the backup.
            if (!File.Exists(backupFileHandler.BackupFilePath))
            {
                log.Error("Failed to deserialize file '{0}'. Default values are used, as backup folder does not exist! ", fileName);
                return CustomXmlDeserializer.DeserializeFromFileOrDefault<T>(directory, fileName, maxSupportedVer);
            }
            
            try
            {
                configFromFile =
                    CustomXmlDeserializer.DeserializeFromFileOrNull<T>(backupFileHandler.BackupDirectory, fileName, maxSupportedVer);
            }            
            catch (Exception e)
            {
                log.Warn(e, "Error deserializing backup file {0}\\{1}", backupFileHandler.BackupDirectory, fileName);
                // Resetting to default(T) (null, since T is a class) lets the single null check
                // below handle both a thrown exception and a null result.
                configFromFile = default(T);
            }

            if (configFromFile == null)
            {
                // Unlike the non-generic overload, a backup that exists but cannot be read is an
                // error here, not a null result.
                throw new BackupFileRestoreFailedException(string.Format("Could not deserialize file {0} from the backup folder!", backupFileHandler.BackupFilePath));
            }
            
            try
            {
                // A failed restore is only logged; the object read from the backup is returned
                // anyway.
                backupFileHandler.RestoreBackupFile();
                log.Info("Restored file '{0}' successfully from backup folder! ", fileName);
            }
            catch (Exception e)
            {
                log.Warn(e, "Error restoring backup file.");
            }
            return configFromFile;
        }

        /// <summary>
        /// Forwards to the type-based overload with ctorArgs. The "is T" pattern turns a null
        /// result, or an object of another type, into null.
        /// </summary>
        public static T DeserializeFromFile<T>(string directory, string fileName, int maxSupportedVer, params object[] ctorArgs)
            where T : class
        {
            T config = default(T);
            object res  = DeserializeFromFile(directory, fileName, maxSupportedVer, typeof(T), ctorArgs);
            if (res is T t)
            {
                config = t;
            }
            return config;
        }
        /// <summary>
        /// Same primary-then-backup order as the generic method. It does not check whether the
        /// backup file exists. An exception from the backup read is rethrown, and a null backup
        /// result is returned as null without a restore.
        /// </summary>
        public static object DeserializeFromFile(string directory, string fileName, int maxSupportedVer, Type t, params object[] ctorArgs)
        {
            object config = null;
            var backupFileHandler = new BackupFileHandler(directory, fileName);
            try
            {
                config = CustomXmlDeserializer.DeserializeFromFileOrNull(directory, fileName, maxSupportedVer, t, ctorArgs);
            }
            catch (Exception e)
            {
                log.Warn(e, "Error deserializing file {0}\\{1}", directory, fileName);
            }
            
            if (config != null)
            {
                try
                {
                    backupFileHandler.CreateBackupFile();
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "Error creating backup file for {0}\\{1}", directory, fileName);
                }
                return config; //file unmodified
            }
            log.Info("Couldn't deserialize file {0}\\{1}", directory, fileName);

            try
            {
                config =
                    CustomXmlDeserializer.DeserializeFromFileOrNull(backupFileHandler.BackupDirectory, fileName, maxSupportedVer, t, ctorArgs);
            }
            catch (Exception e)
            {
                log.Info(e, "Deserialization from backup file failed {0}\\{1}", backupFileHandler.BackupDirectory, fileName);
                // Rethrows with the original stack trace, so callers see the backup failure.
                throw;
            }

            // A restore happens only after the backup produced an object; otherwise the primary
            // file is left as it is.
            if (config != null )
            {
                log.Warn("Deserialized settings from backup file {0}\\{1}", backupFileHandler.BackupDirectory, fileName);
                try
                {
                    backupFileHandler.RestoreBackupFile();
                    log.Info("Restored file '{0}' successfully from backup folder! ", fileName);
                }
                catch (Exception e)
                {
                    log.Info(e, "Couldn't restore backup file {0}", fileName);
                }
            }

            return config;
        }

        /// <summary>
        /// Writes with FileOptions.WriteThrough. All exceptions, including serialization errors,
        /// are logged and swallowed, so the caller cannot tell whether the write succeeded.
        /// </summary>
        public static void SerializeToFile(object obj, string fileName, int ver, string rootName, bool backup, MemberSerializationOptions memberOptions = default(MemberSerializationOptions))
        {
            try
            {
                CustomXmlSerializer.SerializeToFile(obj, fileName, ver, rootName, FileOptions.WriteThrough, memberOptions);
                if (backup)
                {
                    // fileName is a full path here, so it is split into directory and name to
                    // match the handler's constructor.
                    BackupFileHandler backupFileHandler =
                        new BackupFileHandler(Path.GetDirectoryName(fileName), Path.GetFileName(fileName));
                    // A backup is created only when none exists yet, so an existing backup is
                    // never replaced by this call.
                    if (!File.Exists(backupFileHandler.BackupFilePath))
                    {
                        backupFileHandler.CreateBackupFile();
                    }
                }
            }
            catch (Exception e)
            {
               log.Warn(e, "Error serializing file {0}", fileName);
            }
        }


    }
}
