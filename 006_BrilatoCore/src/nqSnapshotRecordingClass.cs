/*
 * Saves selected camera snapshots as image files on a worker thread that the constructor starts.
 * AcceptSnapshot copies a frame into the single buffer given at construction and wakes the worker
 * through an AutoResetEvent, but only when no save is running and the line has advanced by the
 * configured minimum distance. The worker first probes the destination with a test file, then
 * loops: wait, wrap the buffer in a Bitmap, build the file name from counter, job, distance,
 * rapport number and time, and save. The busy flag hands the buffer back and forth between the two
 * sides; an error ends the worker and is posted to the creating context.
 */
using NLog;
using AuxiliaryFunctions.Convert;
using JalbeNix.ServiceRegistry;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using NLog.Fluent;
using TubeContracts.Configuration;
using TubeContracts.Hardware;
using TubeSystem;

namespace Brilato.Core
{
    public class nqSnapshotRecordingClass : IDisposable
    {
        // Thread-based variables
        private volatile bool cancellThread = false;
        /// <summary>
        /// Set by AcceptSnapshot when it fills the buffer and cleared by the worker after each save
        /// attempt; while it is set, new frames are dropped so the buffer isn't overwritten during
        /// a save.
        /// </summary>
        private volatile bool busy = false;

        // SnapshotRecording-based variables
        private int internalSnaphotNumber;
        private Native.ExclusiveNativeBuffer externalBufferToUse;
        private static Logger log = LogManager.GetCurrentClassLogger();
        private AutoResetEvent _queueNotifier = new AutoResetEvent(false);
        /// <summary>
        /// Captured on the constructing thread, or a default context if there is none; worker
        /// errors are posted here so they are handled outside the worker.
        /// </summary>
        private readonly SynchronizationContext creatorContext = SynchronizationContext.Current ?? new SynchronizationContext();
        /// <summary>
        /// Starts at 0, so the first accepted frame needs a line of at least the minimum distance.
        /// </summary>
        private long currentSnapshotLine;
        private int currentRapportNumber;
        private string jobName;

        /// <summary>
        /// An as cast yields null when the settings entry has another type, and the first property
        /// read on it then throws.
        /// </summary>
        private IUserIOSettings m_UserSettings = ServiceExtensions.Settings[SettingsType.NQUserIOSettings] as IUserIOSettings;
        private IHardwareSettings m_HardwareSettings = ServiceExtensions.Settings[SettingsType.NQHardwareSettings] as IHardwareSettings;
        private SnapshotRecordingSettings m_SnapshotRecordingSettings = ServiceExtensions.Settings[SettingsType.NQSnapshotRecordingSettings] as SnapshotRecordingSettings;

        #region Snapshot Recording Settings

        private string snapshotsDestination => m_SnapshotRecordingSettings.SnapshotDestination;

        private ImageFileFormat FileFormat => (ImageFileFormat)m_SnapshotRecordingSettings.SnapshotImageFileFormat;

        private long minimumDistanceBetweenSnapshots_lines =>
               (long)(m_SnapshotRecordingSettings.SnapshotMinimumDistance
                    / m_HardwareSettings.StripeCameraResolutionMM);

        private ImageFormat WindowsFileFormat => FileFormat.WindowsImageFormat;

        #endregion Snapshot Recording Settings

        #region Thread business-logic

        private nqSnapshotRecordingClass()
        {

        }

        public nqSnapshotRecordingClass(Native.ExclusiveNativeBuffer aBufferToUse, string aJobName)
        {
            externalBufferToUse = aBufferToUse;
            jobName = aJobName;
            RecreateSnapshotRecordingThread();
        }

        /// <summary>
        /// Stores the line and rapport number before copying and signalling, so the worker reads
        /// them with the matching pixels; frames that arrive while busy or too close are ignored
        /// and nothing reports this.
        /// </summary>
        public void AcceptSnapshot(long aCurrentLine, Native.ExclusiveNativeSnapshotBuffer aSnapshot, int aCurrentRapportNumber)
        {
            if (!busy)
            {
                if (aCurrentLine >= currentSnapshotLine + minimumDistanceBetweenSnapshots_lines)
                {
                    busy = true;
                    currentSnapshotLine = aCurrentLine;

                    currentRapportNumber = aCurrentRapportNumber;

                    // Copy payload
                    nqUtilities.CopyBufferDataOnly(aSnapshot, externalBufferToUse);

                    // Signal we're ready to save the snapshot
                    _queueNotifier.Set();
                }
            }
        }

        private nqThread snapshotRecordingThread;
        public event nqThreadStop ThreadStop;

        private void RecreateSnapshotRecordingThread()
        {
            ShutdownSnapshotRecordingThread();
            StartSnapshotRecordingThread();
        }

        /// <summary>
        /// The cancel flag is set before the signal so the woken worker exits instead of saving;
        /// Join waits for it, and Reset clears any leftover signal. Does nothing when there is no
        /// worker.
        /// </summary>
        private void ShutdownSnapshotRecordingThread()
        {
            if (snapshotRecordingThread != null)
            {
                log.Info("Try to shutdown Snapshot Recording thread with sequency ID {0}.",
                    snapshotRecordingThread.uniqueSequencyID);

                cancellThread = true;
                _queueNotifier.Set();

                snapshotRecordingThread.Join();
                _queueNotifier.Reset();

                log.Info("Snapshot Recording thread with sequency ID {0} is terminated normally.",
                    snapshotRecordingThread.uniqueSequencyID);

                snapshotRecordingThread = null;
            }
        }

        /// <summary>
        /// Throws if a worker exists, so shutdown must come first, as
        /// RecreateSnapshotRecordingThread does.
        /// </summary>
        private void StartSnapshotRecordingThread()
        {
            if (snapshotRecordingThread == null)
            {
                log.Info("Try to create and start Snapshot Recording thread.");
                snapshotRecordingThread = nqSnapshotRecordingThreadFactory.Instance.CreateThread(
                    SnapshotRecordingThreadBody,
                    SnapshotRecordingThreadStop
                    );
                log.Info("Snapshot Recording thread with sequency ID {0} is created.",
                    snapshotRecordingThread.uniqueSequencyID);

                snapshotRecordingThread.Start();

            }
            else // Should never happen but just in case
            {
                throw new Exception("Snapshot Recording Object is already created!");
            }
        }

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the outer catch also receive corrupted-state
        /// exceptions on .NET Framework, so they too go through logging and posting.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [STAThread]
        internal void SnapshotRecordingThreadBody(int aThreadId)
        {
            int threadID = aThreadId;

            try
            {
                log.Info("Snapshot Recording thread with sequency ID {0} started.", threadID);

                // A failed probe throws before the loop, so the worker ends before saving
                // anything.
                TestCreateAndDeleteFile(snapshotsDestination);

                while (!cancellThread)
                {
                    _queueNotifier.WaitOne();

                    // Shutdown also sets the event, so the flag is checked again after waking.
                    if (cancellThread)
                        break;

                    // The Bitmap reads the buffer's memory in place, using its stride and a 32-bit
                    // ARGB layout, which is why busy must stay set until Save returns.
                    using (Bitmap tempBitmap = new Bitmap(externalBufferToUse.ColumnsInUse, externalBufferToUse.RowsInUse, externalBufferToUse.Stride, PixelFormat.Format32bppArgb, externalBufferToUse.MemoryPtr))
                    {
                        // Write the image file (blocking)

                        double runningDistance = (currentSnapshotLine
                        * m_HardwareSettings.StripeCameraResolutionMM) / 1000;

                        if (!m_UserSettings.Metric)
                        {
                            runningDistance = Length.From_m_To_ft(runningDistance);
                        }

                        // Helpers/NamingConvention
                        var fileName = GetSnapshotFileName(
                            internalSnaphotNumber,
                            jobName,
                            runningDistance,
                            currentRapportNumber);

                        // The error is only recorded here so that busy is cleared first; it is
                        // then rethrown with a description, ending the worker without advancing
                        // the counter.
                        var error = false;
                        try
                        {
                            tempBitmap.Save(fileName, WindowsFileFormat);
                        }
                        catch
                        {
                            error = true;
                        }
                        finally
                        {
                            busy = false;
                        }

                        if (error)
                        {
                            throw new InvalidOperationException(
                                $"Can't write snapshot with index '{internalSnaphotNumber}' to destination '{snapshotsDestination}'.\r\n" +
                                $"Not enough available disc space or no such (network) directory found, or user has no write access to a (network) directory.");
                        }

                        internalSnaphotNumber++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error ends the thread. Here it is logged, and then handed to the global
                // handler through the synchronization context captured when the object was created.
                log.Error(ex, "Snapshot recording thread body error");

                var threadName = System.Threading.Thread.CurrentThread.Name;
                creatorContext.Post(state => nqExceptionHandler.HandleExceptionWithID(threadName, ex, threadID), null);
                return;
            }
        }

        /// <summary>
        /// Given to the factory as the stop callback; forwards the id to ThreadStop subscribers.
        /// </summary>
        internal void SnapshotRecordingThreadStop(int aThreadId)
        {
            OnRaiseThreadStop(aThreadId);
        }

        protected virtual void OnRaiseThreadStop(int aThreadId)
        {
            if (ThreadStop != null)
                ThreadStop(aThreadId);
        }

        #endregion Thread business-logic

        #region Disposing

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both Dispose and the finalizer stop the worker; only Dispose releases the event, and the
        /// flag makes further calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                ShutdownSnapshotRecordingThread();

                if (disposing)
                {
                    // Dispose managed resources.
                    _queueNotifier.Dispose();
                }

                disposed = true;
            }
        }

        ~nqSnapshotRecordingClass()
        {
            Dispose(false);
        }

        #endregion Disposing

        #region Helpers/NamingConvention

        private static readonly byte[] testBytes = new byte[16384];

        /// <summary>
        /// Uses invariant culture; for snapshot 7, job JobA, 10.4 m and rapport 42 the name begins
        /// Snapshot_0007_JobA_00010m_000042_, followed by date, time and the format suffix. Padding
        /// sets only a minimum width, and the 00000 format rounds the distance.
        /// </summary>
        private string GetSnapshotFileName(int aSnaphotNumber, string aJobName, double aRunningDistance, int aRunningRapportNumber)
        {
            DateTime now = DateTime.Now;

            var fileNameOnly = String.Format(CultureInfo.InvariantCulture, "Snapshot_{0:0000}_{1}_{2:00000}{5}_{3:000000}_{4:yyyyMMdd}_{4:HHmmss}{6}", aSnaphotNumber, aJobName, aRunningDistance, aRunningRapportNumber, now, m_UserSettings.Metric ? "m" : "ft", FileFormat.Suffix);

            return Path.Combine(snapshotsDestination, fileNameOnly);
        }

        private static string GetTemporalFileName(string aDirectory)
        {
            return Path.Combine(aDirectory, Guid.NewGuid().ToString() + ".tmp");
        }

        /// <summary>
        /// Writes a GUID-named .tmp file and deletes it again; only a failed write throws, since
        /// delete errors are swallowed.
        /// </summary>
        private void TestCreateAndDeleteFile(string aDirectory)
        {
            var testWriteBytesFilePath = GetTemporalFileName(aDirectory);

            var error = false;
            var fileCreated = false;
            try
            {
                File.WriteAllBytes(testWriteBytesFilePath, testBytes);
                fileCreated = true;
            }
            catch
            {
                error = true;
            }
            finally
            {
                try
                {
                    if (fileCreated)
                        File.Delete(testWriteBytesFilePath);
                }
                catch { }
            }

            if (error)
            {
                throw new InvalidOperationException(
                    $"Can't write files to destination '{snapshotsDestination}'.\r\n" +
                    $"No such directory found or user has no write access to a directory.");
            }

        }

        #endregion
    }
}
