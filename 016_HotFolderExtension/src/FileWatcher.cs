/*
 * Polls a folder once per second and raises Created for matching files that newly appear. The
 * first successful tick snapshots the folder and reports every file in it. Later ticks compare a
 * fresh snapshot with the remembered list and report only names not seen before. Only files that
 * can be opened exclusively count, so a file still held open by its writer is reported on a later
 * tick. Reachability changes are logged once each, and a permission failure stops polling.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace HotFolderExtension
{
    internal class FileWatcher : IDisposable
    {
        public static readonly TimeSpan TIMER_INTERVAL = new TimeSpan(0, 0, 1);

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private FileChangedComparer fileComparer = new FileChangedComparer();
        private FileNameComparer fileNameComparer = new FileNameComparer();
        private DateTime m_directoryDate;
        private FileInfo[] m_fileList;
        private string m_filter = "";
        private bool m_includeSubdirectories;
        private object m_lock = new object();
        private string m_path = "";
        private bool m_timerRunning;
        private bool m_wasAccessible;
        private Timer m_timer;

        public event FileSystemEventHandler Created = (e, s) => { };

        public FileWatcher(string path, string filter, bool includeSubDirs)
        {
            m_path = path;
            m_filter = filter;
            m_includeSubdirectories = includeSubDirs;

            // System.Threading.Timer calls OnTimer on thread-pool threads, first one second after
            // construction and then every second, so callbacks can overlap.
            m_timer = new Timer(OnTimer, null, TIMER_INTERVAL, TIMER_INTERVAL);
        }

        private void OnTimer(object state)
        {
            // A tick that starts while the previous one is still running is skipped, not queued.
            if (m_timerRunning)
                return;

            m_timerRunning = true;

            try
            {
                // There is no snapshot yet, either on the first tick or because every earlier
                // attempt threw, so all current files are reported as created. The return still
                // runs the finally block.
                if (m_fileList == null)
                {
                    UpdateFileList();
                    foreach (var f in m_fileList)
                        Created(this, new FileSystemEventArgs(WatcherChangeTypes.Created, f.DirectoryName, f.Name));
                    return;
                }

                var directory = new DirectoryInfo(m_path);

                directory.Refresh();

                var originalList = m_fileList;

                var currentList = UpdateFileList();

                // Example: the remembered list is {a.json at t1} and the current one is {a.json at
                // t2, b.json}. Then newOrChanged is {a at t2, b} and goneOrChanged is {a at t1}.
                // Subtracting by name leaves only b, so a rewritten file is not reported.
                var newOrChanged = currentList.Except(originalList, fileComparer);
                var goneOrChanged = originalList.Except(currentList, fileComparer);

                var newFiles = newOrChanged.Except(goneOrChanged, fileNameComparer);

                foreach (var f in newFiles)
                {
                    try
                    {
                        Created(this, new FileSystemEventArgs(WatcherChangeTypes.Created, f.DirectoryName, f.Name));

                    }
                    finally
                    {
                        // f is an element of m_fileList, because UpdateFileList just stored
                        // currentList there, so reference equality removes it. A file still
                        // present on the next tick is again absent from the remembered list and is
                        // reported again.
                        m_fileList = m_fileList.Except(new[] { f }).ToArray(); ;
                    }
                }


            }
            catch (UnauthorizedAccessException ex)
            {
                log.Warn(ex, "No directory access. Stopping Timer");
                // Disposing the timer ends all further ticks.
                m_timer.Dispose();
            }
            catch (DirectoryNotFoundException ex)
            {
                // Logged only if the directory was reachable on the last check, so a missing
                // folder is not reported every second.
                if (m_wasAccessible)
                    log.Warn(ex, "Directory '{0}' not found.", m_path);
            }
            catch (IOException ex)
            {
                if (m_wasAccessible)
                    log.Warn(ex, "Directory access failed '{0}' not found.", m_path);
            }
            finally
            {
                // On a reachability change, m_wasAccessible flips and a recovery is logged once,
                // so the warnings above fire only for the first failure after a reachable period.
                var isAccessible = Directory.Exists(m_path);

                if (isAccessible != m_wasAccessible)
                {
                    if (!m_wasAccessible)
                        log.Info("Directory access successful: {0}", m_path);

                    m_wasAccessible = !m_wasAccessible;
                }

                m_timerRunning = false;
            }
        }

        private FileInfo[] UpdateFileList()
        {
            var dirInfo = new DirectoryInfo(m_path);
            var searchOption = m_includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            var files = GetFiles(dirInfo, searchOption);

            var newFileList = files.ToArray();

            m_directoryDate = dirInfo.LastWriteTimeUtc;
            m_fileList = newFileList;

            return newFileList;
        }

        private IEnumerable<FileInfo> GetFiles(DirectoryInfo dir, SearchOption option)
        {
            // Filter may hold several patterns separated by ';'. A file that matches more than one
            // pattern is yielded once per match.
            var filters = Filter.Split(new char[] { ';' });

            foreach (var f in filters)
            {
                foreach (var file in dir.EnumerateFiles(f, option))
                {
                    var isFree = false;

                    try
                    {
                        // Opening with FileShare.None fails while another process has the file
                        // open. Any exception leaves the file out of this snapshot.
                        using (var filestream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {

                        }

                        isFree = true;
                    }
                    catch { }

                    if (isFree)
                        yield return file;
                }
            }
        }

        public void Dispose()
        {
            m_timer?.Dispose();
            m_timer = null;
        }

        public string Filter { get => m_filter; }
        public NotifyFilters NotifyFilter { get; set; }
        public string Path { get => m_path; set => m_path = value; }
        public bool IncludeSubdirectories { get => m_includeSubdirectories; set => m_includeSubdirectories = value; }

    }
}
