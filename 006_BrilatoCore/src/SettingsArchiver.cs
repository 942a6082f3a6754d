/*
 * Copies the files of one or more source directories into timestamped zip archives and prunes old
 * archives. Archive lists the files, moves .bmp and .jpg files into a separate list, and zips the
 * rest on every call. Binary files go into their own zip only when the newest zip with a checksum
 * suffix is old enough and the MD5 of their content has changed; if the content is unchanged, the
 * old zip is renamed instead. ArchiveAndClean and ArchiveBeforeSettingsUpdate get the current job
 * directory from the storage service and call Archive. ArchiveAndClean then prunes the history in
 * the background with DeleteOldArchives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AuxiliaryFunctions.IO;
using Ionic.Zip;
using NLog;
using JalbeNix.ServiceRegistry;
using nqTubeScanVersion = AuxiliaryFunctions.nqTubeScanVersion;

namespace Brilato.Core
{
    public static class SettingsArchiver
    {
        /// <summary>
        /// ArchiveAndClean writes each job's zips into a subfolder of this directory named after
        /// the job.
        /// </summary>
        static readonly string HISTORY_DIRECTORY = Path.Combine(Directories.PathBackup, "SettingsHistory");
        /// <summary>
        /// ArchiveBeforeSettingsUpdate writes its zips straight into this directory, with no job
        /// subfolder.
        /// </summary>
        static readonly string UPDATE_HISTORY_DIRECTORY = Path.Combine(Directories.PathBackup, "TubeScanUpdateHistory");
        const string ZIP_SUFFIX = ".zip";
        /// <summary>
        /// Length of the "yyyy-MM-dd" part of TIMESTAMP_FORMAT; DeleteOldArchives groups archives
        /// by calendar day using this many leading characters of each name.
        /// </summary>
        const int TIMESTAMP_DATE_LENGTH = 10;
        /// <summary>
        /// The fields are fixed width and run from year down to second, so names that start with
        /// this stamp sort in time order under ordinal comparison; the age checks and OrderBy calls
        /// below depend on this.
        /// </summary>
        const string TIMESTAMP_FORMAT = "yyyy-MM-dd_HH-mm-ss";
        /// <summary>
        /// Archives older than this are reduced to the last one of each day. It is also the age the
        /// newest binary zip must reach before Archive looks at the binaries again.
        /// </summary>
        const int NUMBER_OF_DAYS_TO_KEEP_DETAILED = 2;
        const int NUMBER_OF_DAYS_TO_KEEP = 20;
        /// <summary>
        /// Of the archives older than NUMBER_OF_DAYS_TO_KEEP days, only this many of the newest
        /// survive.
        /// </summary>
        const int FILES_TO_KEEP = 10;

        /// <summary>
        /// Extensions are matched against the end of the path, ignoring case.
        /// </summary>
        static readonly string[] binaryFiles = { ".bmp", ".jpg" };

        static Logger log = LogManager.GetCurrentClassLogger();

        public static void Archive(string destDirectory,
                                   bool createBinaryZip,
                                   string filePrefix,
                                   Version version,
                                   string baseDir,
                                   params (string, Regex)[] sourceDirectories)
            {
            if (sourceDirectories == null)
                throw new ArgumentNullException(nameof(sourceDirectories));

            // Created first because GetChecksumFromLastBackup lists this directory, and
            // Directory.GetFiles throws if it does not exist.
            Directory.CreateDirectory(destDirectory);

            var fileNames = new List<string>();
            // The regex excludes files: a file is taken only when its bare name does not match,
            // and a null regex takes every file. Only files directly in the directory are listed;
            // subdirectories are not searched.
            foreach (var (directory, regex) in sourceDirectories)
            {
                if (regex == null)
                {
                    fileNames.AddRange(Directory.GetFiles(directory));
                    continue;
                }
                foreach (var fileName in Directory.GetFiles(directory))
                {
                    if (!regex.Match(Path.GetFileName(fileName)).Success)
                        fileNames.Add(fileName);
                }
            }

            var sVersion = version == null ? nqTubeScanVersion.TubeScanVersion : version.ToString();

            // For example, prefix "pre" gives "pre_<timestamp>_<version>"; with a blank prefix the
            // name starts with the timestamp, which the ordinal age checks rely on.
            var sPrefix = string.IsNullOrWhiteSpace(filePrefix) ? string.Empty : filePrefix + "_";
            var suffix = sPrefix + DateTime.Now.ToString(TIMESTAMP_FORMAT) + "_" + sVersion;

            var binaryFilenames = new List<string>();
            // Iterates backwards so that RemoveAt only shifts entries that have already been
            // checked.
            for (int i = fileNames.Count - 1; i >= 0; i--)
            {
                foreach (var file in binaryFiles)
                {
                    if (fileNames[i].EndsWith(file, StringComparison.OrdinalIgnoreCase))
                    {
                        binaryFilenames.Add(fileNames[i]);
                        fileNames.RemoveAt(i);
                        break;
                    }
                }
            }

            if (createBinaryZip)
            {
                var oldChecksum = GetChecksumFromLastBackup(destDirectory, out var lastBackup);
                // The binaries are looked at only when no checksum zip exists, or when the newest
                // one's name sorts before the timestamp of two days ago.
                if (lastBackup == null ||
                    string.CompareOrdinal(Path.GetFileName(lastBackup), DateTime.Now.AddDays(-NUMBER_OF_DAYS_TO_KEEP_DETAILED).ToString(TIMESTAMP_FORMAT)) < 0)
                {
                    var checksum = Checksum(binaryFilenames);
                    // With no earlier backup, oldChecksum is empty but an MD5 hex string never is,
                    // so the first binary zip is always written.
                    if (checksum != oldChecksum)
                        ArchiveInt(binaryFilenames, destDirectory, suffix + "_" + checksum, baseDir);
                    else if (lastBackup != null)
                    {
                        try
                        {
                            // Same content: the old zip is renamed to the current timestamp rather
                            // than zipped again, which restarts its age. If the move fails, the
                            // old zip simply stays as it is.
                            File.Move(lastBackup, Path.Combine(destDirectory, suffix + "_" + checksum + ZIP_SUFFIX));
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }

            // Non-binary files are zipped on every call, under a name with no checksum part.
            ArchiveInt(fileNames, destDirectory, suffix, baseDir);
        }

        /// <summary>
        /// A binary zip is requested only while no job is loaded. The job directory is archived in
        /// full, since the regex is null.
        /// </summary>
        public static void ArchiveAndClean()
        {
            var storageSystem = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.StorageService] as TubeContracts.IO.IStorageService;
            var archiveDir = Path.Combine(HISTORY_DIRECTORY, storageSystem.CurrentJobName);
            Archive(archiveDir, !storageSystem.JobIsLoaded, null, null, string.Empty, (storageSystem.CurrentJobDirectory, null));
            // Runs on the thread pool without being awaited; DeleteOldArchives catches and logs
            // its own exceptions.
            Task.Run(() => DeleteOldArchives(archiveDir));
        }

        public static void ArchiveBeforeSettingsUpdate(Version v, string filePrefix = null)
        {
            var storageSystem = ServiceExtensions.Services[JalbeNix.ServiceRegistry.ServiceType.StorageService] as TubeContracts.IO.IStorageService;
            // Always requests the binary zip, which is still subject to the age and checksum
            // checks in Archive.
            Archive(UPDATE_HISTORY_DIRECTORY, true, filePrefix, v, string.Empty, (storageSystem.CurrentJobDirectory, null));
        }

        /// <summary>
        /// Does nothing for an empty list. Each failure is logged as a warning and never rethrown:
        /// a file that cannot be added is skipped, and a failure to create or save the zip loses
        /// the whole archive.
        /// </summary>
        static void ArchiveInt(List<string> fileNames, string destDirectory, string name, string baseDir)
        {
            if (fileNames.Count == 0)
                return;

            var zipPath = Path.Combine(destDirectory, name + ZIP_SUFFIX);
            try
            {
                Directory.CreateDirectory(destDirectory);

                using (var zipFile = new ZipFile(zipPath))
                {
                    foreach (var path in fileNames)
                        try
                        {
                            // The entry folder is the file's directory with baseDir and one
                            // separator removed, so base "root" and file "root\\sub\\f.txt" give
                            // folder "sub". An empty baseDir puts every file at the zip root.
                            var dir = string.IsNullOrWhiteSpace(baseDir) ? string.Empty : Path.GetDirectoryName(path).Substring(baseDir.Length + 1);
                            zipFile.AddFile(path, dir);
                        }
                        catch (Exception e)
                        {
                            log.Warn(e, "Error archiving {0} to {1}.", path, zipPath);
                        }

                    zipFile.Save();
                }
            }
            catch (Exception e)
            {
                log.Warn(e, "Error archiving settings to {0}.", zipPath);
            }
        }

        static void DeleteOldArchives(string archiveDir)
        {
            try
            {
                if (Directory.Exists(archiveDir))
                {
                    // Matches names with at least three underscores, such as those that carry a
                    // checksum suffix; those are left out of the per-day thinning.
                    var regexPrev = new Regex(@".+?_.+?_.+?_.+?\.zip");
                    var filenames = Directory.GetFiles(archiveDir, "*.zip")
                                             .Where(x =>
                                             {
                                                 var filename = Path.GetFileName(x);
                                                 return string.CompareOrdinal(filename, DateTime.Now.AddDays(-NUMBER_OF_DAYS_TO_KEEP_DETAILED).ToString(TIMESTAMP_FORMAT)) < 0 &&
                                                        !regexPrev.IsMatch(Path.GetFileName(x));
                                             })
                                             .OrderBy(x => x).ToArray();
                    if (filenames.Length > 1)
                    {
                        // On each day the last name in sorted order survives. For three archives
                        // A, B and C on one day, A and B are deleted and C is kept. A failed
                        // delete is ignored.
                        var lastDate = Path.GetFileName(filenames[0]).Substring(0, TIMESTAMP_DATE_LENGTH);
                        for (int i = 0; i < filenames.Length - 1; i++)
                        {
                            var next = Path.GetFileName(filenames[i + 1]).Substring(0, TIMESTAMP_DATE_LENGTH);
                            if (next.StartsWith(lastDate, StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    File.Delete(filenames[i]);
                                }
                                catch
                                {
                                    // ignored
                                }
                            }
                            else
                                lastDate = next;
                        }
                    }

                    // The directory is listed again because the first pass may have deleted files.
                    filenames = Directory.GetFiles(archiveDir, "*.zip")
                                         .Where(x =>
                                         {
                                             var filename = Path.GetFileName(x);
                                             return string.CompareOrdinal(filename, DateTime.Now.AddDays(-NUMBER_OF_DAYS_TO_KEEP).ToString(TIMESTAMP_FORMAT)) < 0;
                                         })
                                         .OrderBy(x => x).ToArray();
                    // Deletes the oldest of the archives older than 20 days until FILES_TO_KEEP of
                    // them remain; with ten or fewer, max is not positive and nothing is deleted.
                    for (int i = 0, max = filenames.Length - FILES_TO_KEEP; i < max; i++)
                    {
                        try
                        {
                            File.Delete(filenames[i]);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Info(e, "Error deleting old archives");
            }
        }

        static string GetChecksumFromLastBackup(string directory, out string lastBackup)
        {
            // The newest zip with at least three underscores in its name, by ordinal path order;
            // null when there is none.
            lastBackup = Directory.GetFiles(directory, "*_*_*_*.zip").OrderBy(x => x).LastOrDefault();
            if (lastBackup == null)
                return string.Empty;
            // The checksum is the text after the last underscore, minus the four characters of
            // ".zip": "..._1A2B.zip" gives "1A2B".
            var s = lastBackup.Substring(lastBackup.LastIndexOf('_') + 1);
            s = s.Substring(0, s.Length - 4);
            return s;
        }

        static string Checksum(IEnumerable<string> fileNames)
        {
            // Sorting by path makes the hash independent of the order of the input list.
            var sorted = fileNames.OrderBy(x => x);
            using (var md5Hash = MD5.Create())
            {
                var buffer = new byte[1024 * 1024];

                foreach (var fileName in sorted)
                {
                    using (var stream = File.OpenRead(fileName))
                    {
                        int read;
                        do
                        {
                            read = stream.Read(buffer, 0, buffer.Length);
                            var readChecksum = 0;
                            while (read - readChecksum > 0)
                            {
                                // Loops until the block's return value covers all bytes read; the
                                // output is written back into the same buffer, where it is not
                                // used.
                                readChecksum += md5Hash.TransformBlock(buffer, readChecksum, read - readChecksum, buffer, readChecksum);
                            }
                        } while (read > 0);
                    }
                }
                // An empty final block completes the hash. With no files, the result is the MD5 of
                // empty input.
                md5Hash.TransformFinalBlock(buffer, 0, 0);
                // Uppercase hex with the dashes removed, so the result has no underscore and can
                // be split off a file name.
                return BitConverter.ToString(md5Hash.Hash).Replace("-", string.Empty);
            }
        }
    }
}
