using System;
using System.Threading;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using Native;
using NLog;
using TubeContracts.Configuration;

namespace TubeScan
{
    /// <summary>
    /// The consumer thread of SequentialTasks.ConcurrentTasks. The stripes the camera thread stored
    /// arrive as NormalInspectionTasks; each time the striped ring buffer holds a whole live
    /// snapshot past the next repeat's first line, that repeat is cut and handed to the window's
    /// repeat processing, which registers it and returns the snapshot it used: the next repeat
    /// starts one corrected repeat height below that snapshot's top line. The other tasks (defect
    /// queue, roll map, blob filter, ...) go to the window's task handler in the same order.
    /// PauseNormalDataProcessing holds the thread (NormalDataProcessingPaused) until it is cleared;
    /// a BreakTask wakes it for that.
    /// </summary>
    internal static class DataProcessing
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private static Thread s_Thread;
        private static CancellationTokenSource s_Cancellation;

        /// <summary>(repeatCounterTotal, processedLines, nextLine) -> the snapshot of the repeat.</summary>
        private static Func<int, long, long, ExclusiveNativeSnapshotBuffer> s_ProcessRepeat;
        private static Action<SequentialTask> s_HandleTask;

        /// <summary>The index the next repeat gets.</summary>
        public static int RepeatCounterTotal { get; set; }

        /// <summary>The absolute stripe line at which the next repeat starts.</summary>
        public static long NextRepeatLine { get; set; }

        /// <summary>The absolute stripe line up to which stripes are stored.</summary>
        public static long StoredLines { get; private set; }

        public static bool IsAlive => s_Thread != null && s_Thread.IsAlive;

        /// <summary>
        /// Starts the thread unless it runs already (then false).
        /// </summary>
        public static bool StartDataProcessingThread(Func<int, long, long, ExclusiveNativeSnapshotBuffer> processRepeat,
            Action<SequentialTask> handleTask, ThreadPriority priority = ThreadPriority.Normal)
        {
            if (IsAlive)
                return false;
            s_ProcessRepeat = processRepeat;
            s_HandleTask = handleTask;
            s_Cancellation = new CancellationTokenSource();
            var token = s_Cancellation.Token;
            s_Thread = new Thread(() => Run(token)) { Name = "DataProcessing", IsBackground = true, Priority = priority };
            s_Thread.Start();
            return true;
        }

        public static void StopDataProcessingThread()
        {
            log.Info("Stopping the data processing thread.");
            var thread = s_Thread;
            if (thread == null)
                return;
            s_Cancellation.Cancel();
            if (!thread.Join(5000))
                log.Warn("The data processing thread did not end within 5 s.");
            s_Thread = null;
        }

        private static void Run(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var task = SequentialTasks.ConcurrentTasks.Take(token);
                    WaitWhilePaused(token);
                    Handle(task);
                }
            }
            catch (OperationCanceledException)
            {
                log.Info("The data processing thread was stopped.");
            }
            catch (Exception e)
            {
                log.Error(e, "The data processing thread ended on an error.");
            }
            finally
            {
                tsProductionData.Instance.NormalDataProcessingPaused = false;
            }
        }

        private static void WaitWhilePaused(CancellationToken token)
        {
            if (!tsProductionData.Instance.PauseNormalDataProcessing)
                return;
            tsProductionData.Instance.NormalDataProcessingPaused = true;
            while (tsProductionData.Instance.PauseNormalDataProcessing && !token.IsCancellationRequested)
                Thread.Sleep(10);
            tsProductionData.Instance.NormalDataProcessingPaused = false;
        }

        /// <summary>
        /// One task: a stripe task cuts every whole repeat now stored; a break only wakes the loop.
        /// </summary>
        internal static void Handle(SequentialTask task)
        {
            switch (task)
            {
                case NormalInspectionTask normal:
                    if (normal.StripeInfo?.Counters != null && normal.StripeInfo.Counters.Length > 0)
                        StoredLines = Math.Max(StoredLines, normal.StripeInfo.Stop);
                    ProcessStoredRepeats();
                    break;
                case BreakTask _:
                    break;
                default:
                    s_HandleTask?.Invoke(task);
                    break;
            }
        }

        private static void ProcessStoredRepeats()
        {
            var acquisition = ServiceExtensions.Settings[SettingsType.ImageAcquisitionSettings] as IImageAcquisitionSettings;
            if (acquisition == null || s_ProcessRepeat == null || acquisition.CameraRepeatHeightCorrected_lines <= 0)
                return;
            while (StoredLines - NextRepeatLine >= acquisition.LiveSnapshotHeight)
            {
                var snapshot = s_ProcessRepeat(RepeatCounterTotal, NextRepeatLine, NextRepeatLine);
                RepeatCounterTotal++;
                // The registration may have moved the repeat: the next one starts a repeat below
                // where this one was found.
                long top = snapshot?.TopLine ?? NextRepeatLine;
                NextRepeatLine = top + acquisition.CameraRepeatHeightCorrected_lines;
            }
        }
    }
}
