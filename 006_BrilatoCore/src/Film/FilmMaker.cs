/*
 * Records successive repeats from a circular camera buffer as a film. Each Record call cuts out
 * the rows written since the previous call and queues them as an image. A background task drains
 * the queue into the current IRecorder, which writes a raw film or PNG files. Stop sets a flag;
 * the task then writes the remaining images and stops the recorder. counter, nextStartLine and
 * stop are shared between the caller and that task.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;
using NLog;
using AuxiliaryFunctions.IO;
using Brilato.Core.ImageProcessing;
using JalbeNix.ServiceRegistry;
using TubeContracts;
using TubeContracts.Infrastructure;
using Image = Brilato.Core.ImageProcessing.Image;

namespace Brilato.Core.Film
{
    public class FilmMaker
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly ConcurrentQueue<Image> queue = new ConcurrentQueue<Image>();
        private static FilmMaker instance;

        private int counter = 0;
        private Task task;
        private IRecorder recorder = new RawFilmRecorder();
        private bool stop = false;
        private long nextStartLine = NotInitialized;
        private const long NotInitialized = -1;
        private long firstStartLine;

        public FilmMaker()
        {
        }

        public static string TimeStamp
        {
            get
            {
                return DateTime.Now.ToString("yyyy-MM-dd_hh-mm-ss", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Created on first access, with no locking.
        /// </summary>
        public static FilmMaker Instance => instance ?? (instance = new FilmMaker());

        public bool IsRecording => task != null && !task.IsCompleted;

        public int NumberOfRepeatsToRecord { get; set; }

        private static IStatusMessageService StatusMessageService => ServiceExtensions.Services[ServiceType.StatusMessageService] as IStatusMessageService;

        public bool Record(Native.ExclusiveNativeBuffer ringBuffer, Native.ExclusiveNativeSnapshotBuffer repeat)
        {
            if (ringBuffer == null || repeat == null) return false;
            if (!Directory.Exists(Directories.PathRecordings))
            {
                Directory.CreateDirectory(Directories.PathRecordings);
            }

            // NumberOfRepeatsToRecord 0 means no limit. Once the limit is reached, the next call
            // stops and returns false.
            if (NumberOfRepeatsToRecord > 0 && counter == NumberOfRepeatsToRecord)
            {
                Stop();
                return false;
            }

            stop = false;
            ++counter;

            // First repeat: the snapshot is queued as it is, and its end line in the ring buffer
            // is remembered.
            if (nextStartLine < 0)
            {
                firstStartLine = repeat.TopLine;
                nextStartLine = (repeat.TopLine + repeat.RowsInUse) & repeat.CircularRowsMask;
                queue.Enqueue(new Image(repeat, false));
            }
            else
            {
                // Later repeats take rows from the previous end to the new end, wrapping around.
                // Example: mask 1023, previous end 900, new end 100 give 1024 - 900 + 100 = 224
                // rows. An equal start and end yields a full 1024.
                long newEnd = (repeat.TopLine + repeat.RowsInUse) & repeat.CircularRowsMask;

                long snapShotHeight = newEnd > nextStartLine ?
                    newEnd - nextStartLine :
                    (repeat.CircularRowsMask + 1) - nextStartLine + newEnd;

                var drawBufferSnapShot = ringBuffer.CreateCircularSnapShot((int)nextStartLine, (int)snapShotHeight);
                nextStartLine = newEnd;
                queue.Enqueue(new Image(drawBufferSnapShot, false));

                // After n repeats the end should be firstStartLine + n·RowsInUse, masked. A
                // mismatch is only logged.
                long expectedEnd = (firstStartLine + (long)counter * repeat.RowsInUse) & repeat.CircularRowsMask;
                if (expectedEnd != nextStartLine)
                {
                    log.Warn($"Film repeat {counter} differs in length. Expected end {expectedEnd} vs. real end {nextStartLine}, diff {Math.Abs(expectedEnd - nextStartLine)}");
                }
            }

            // The recorder is prepared with the current repeat's size only when no drain task is
            // running.
            if (!IsRecording)
            {
                recorder.StandBy(new Size(repeat.ColumnsInUse, repeat.RowsInUse));
                StartTask();
            }

            return true;
        }

        public void Stop()
        {
            counter = 0;
            nextStartLine = NotInitialized;

            // Only the first Stop after recording starts the status reset. It polls every 100 ms
            // until the drain task has finished.
            bool setStatus = !stop;
            stop = true;

            if (setStatus)
            {
                Task.Run(() =>
                    {
                        while (IsRecording)
                        {
                            System.Threading.Thread.Sleep(100);
                        }

                        StatusMessageService.ResetActivityStatus();
                    });
            }
        }

        /// <summary>
        /// Replaces the recorder used by later StandBy and Record calls.
        /// </summary>
        public void ChangeMode(RecordingMode mode)
        {
            IRecorder newRecorder;
            switch (mode)
            {
                case RecordingMode.ImageFiles:
                    newRecorder = new ImageFileRecorder();
                    break;
                default:
                    newRecorder = new RawFilmRecorder();
                    break;
            }

            recorder = newRecorder;
        }

        /// <summary>
        /// Loops until the queue is empty and stop is set, so images queued before Stop are still
        /// written.
        /// </summary>
        private void Record()
        {
            do
            {
                if (queue.TryDequeue(out var image))
                {
                    recorder.Record(image);
                }
            }
            while (!queue.IsEmpty || !stop);

            stop = false;
            counter = 0;

            recorder.Stop();
        }

        /// <summary>
        /// ClearTask blocks until any previous task has completed before a new one starts.
        /// </summary>
        private void StartTask()
        {
            StatusMessageService.SetActivityStatus(ActivityStatus.RollRunning);
            ClearTask();

            task = Task.Run(Record);
        }

        private void ClearTask()
        {
            if (task == null)
            {
                return;
            }

            while (IsRecording) { }

            task.Dispose();
            task = null;
        }
    }
}
