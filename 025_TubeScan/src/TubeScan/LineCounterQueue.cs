/*
 * Copies camera stripe lines on a priority thread pool and hands them on for post-processing and
 * inspection in arrival order. Add either queues a node in m_Lines for a pool worker, or, for
 * SendImmediate input, stores inline, waits until the queue drains, post-processes and flushes
 * with a finishing task. A worker posts and sends only when its node has no predecessor in
 * m_Lines. m_Lock guards m_Lines and m_UnnotifiedLines, and m_LastSentLines marks the end of the
 * last sent range.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using AuxiliaryFunctions;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using NLog;
using TubeContracts.Infrastructure;
using TubeContracts.Inspection.ReferenceImage;


namespace TubeScan
{
    class LineCounterQueue
    {
        private static Logger log = NLog.LogManager.GetCurrentClassLogger();

        private IReferenceImageService m_ReferenceImageService = ServiceExtensions.Services[ServiceType.ReferenceImageService] as IReferenceImageService;
        private IStatisticsInputService m_StatisticsService = ServiceExtensions.Services[ServiceType.StatisticsInputService] as IStatisticsInputService;

        private Action<Int64[], IntPtr[]> StoreStripes;
        private Action<NormalInspectionTask> Send;
        private Action<CamLineCounters> PostProcess;

        private PrioThreadPool m_ThreadPool;
        private bool m_Concurrent = true;

        private object m_Lock = new object();
        private LinkedList<CamLineCounters> m_Lines = new LinkedList<CamLineCounters>();
        /// <summary>
        /// Ordered by CamLineCounters.DefaultComparer; holds the entries not yet passed to
        /// PostProcess.
        /// </summary>
        private SortedLinkedList<CamLineCounters> m_UnnotifiedLines = new SortedLinkedList<CamLineCounters>(CamLineCounters.DefaultComparer);

        private CamLineCounters m_LastSentLines;

        public LineCounterQueue(ThreadPriority prio, int numberOfThreads, int numberOfStripeCamerasExpected, Action<Int64[], IntPtr[]> storeStripes, Action<NormalInspectionTask> send, Action<CamLineCounters> postProcess)
        {
            m_ThreadPool = new PrioThreadPool(prio, "StripeCopyThreadPool", recreateOnNoThread: true, numberOfThreads: numberOfThreads);
            StoreStripes = storeStripes;
            Send = send;
            PostProcess = postProcess;
            m_LastSentLines = new CamLineCounters(numberOfStripeCamerasExpected);
        }

        public void SetPriority(ThreadPriority prio)
        {
            m_ThreadPool.SetPriority(prio);
        }

        public void Add(CamLineCounters info)
        {
            LinkedListNode<CamLineCounters> node;
            if (info.SendImmediate)
            {
                // The immediate path copies on the caller's thread. WaitForQueue then lets every
                // queued node finish before this entry is post-processed under the lock and
                // flushed.
                StoreAndLog(info.GetCopyLines(), info.GetStripes());
                info.Unlock();
                WaitForQueue();
                lock (m_Lock)
                {
                    m_UnnotifiedLines.Add(info);
                    PostProcessStripes(info);
                }
                FlushAndSend(info);
            }
            else
            {
                lock (m_Lock)
                {
                    // m_Lines is appended under the lock, so its order is the arrival order that
                    // Process checks.
                    node = m_Lines.AddLast(info);
                    m_UnnotifiedLines.Add(info);
                }

                if (m_Concurrent)
                {
                    m_ThreadPool.Run(() => Process(node));
                }
                else
                {
                    Process(node);
                }
            }
        }

        /// <summary>
        /// The copy runs outside the lock so pool threads copy in parallel. Only the oldest
        /// outstanding node (no Previous) post-processes and may send; later nodes that finish
        /// first are just removed. For example, if B finishes before A, B is removed without
        /// posting, and A posts when it finishes.
        /// </summary>
        private void Process(LinkedListNode<CamLineCounters> node)
        {
            CamLineCounters info = node.Value;
            StoreAndLog(info.GetCopyLines(), info.GetStripes());
            info.Unlock();
            lock (m_Lock)
            {
                if (node.Previous == null)
                {
                    PostProcessStripes(info);
                    SendDelayed(info);
                }
                m_Lines.Remove(node);
            }
        }

        /// <summary>
        /// Passes each entry returned by RemoveTruncHead for lineInfo to PostProcess, yielding the
        /// thread between entries after the first. Both callers hold m_Lock here.
        /// </summary>
        private void PostProcessStripes(CamLineCounters lineInfo)
        {
            // skip the first call local thread / copy-thread to avoid blocking processing due to long processing of the first post-process-stripe splitter or other stripe listeners
            bool SkipFirst = false;
            foreach (CamLineCounters stripe in m_UnnotifiedLines.RemoveTruncHead(lineInfo))
            {
                if (SkipFirst)
                {
                    // Switch to other thread that might be waiting
                    Thread.Sleep(0);
                }
                else
                {
                    SkipFirst = true;
                }
                PostProcess(stripe);
            }
        }


        /// <summary>
        /// Checks m_Lines under the lock but sleeps 5 ms outside it, so workers can take the lock
        /// and remove their nodes.
        /// </summary>
        private void WaitForQueue()
        {
            while (true)
            {
                bool HasCandidates;
                lock (m_Lock)
                {
                    HasCandidates = m_Lines.First != null;
                }

                if (!HasCandidates)
                {
                    break;
                }
                else
                {
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// Sends only when the new lines exceed the rows left in the current reference repeat.
        /// Example: 10000 waiting lines and CameraRepeatY 1000 give 8975; RowsInUse 2000 leaves
        /// 8975 % 2000 = 975, so the rest is 1025, and 1200 new lines trigger a send. An empty
        /// reference gives a rest of 0.
        /// </summary>
        private void SendDelayed(CamLineCounters info)
        {
            int NewLines = (int)(info.Stop - m_LastSentLines.Stop);
            IReferenceRepeatInfo ReferenceInfo = m_ReferenceImageService.ReferenceImageInfo;
            Int64 LinesToWait = m_StatisticsService.LinesWaitingForBeeingProcessed - ReferenceInfo.CameraRepeatY - 25;
            Int64 RestForStitching = ReferenceInfo.IsEmpty ? 0 : (ReferenceInfo.RowsInUse - (LinesToWait % ReferenceInfo.RowsInUse));
            if (NewLines > RestForStitching)
            {
                NormalInspectionTask task = CreateTask(info, true);
                SendLog(task);
                m_LastSentLines = info;
            }
        }

        private void FlushAndSend(CamLineCounters info)
        {
            // Sends the remaining range with inclusive false, then a finishing task carrying info
            // itself.
            NormalInspectionTask task = CreateTask(info, false);
            if (task != null)
            {
                SendLog(task);
            }

            NormalInspectionTask finishTask = new NormalInspectionTask();
            finishTask.StripeInfo = info; // end task
            SendLog(finishTask);
            m_LastSentLines = info;
        }

        /// <summary>
        /// Builds the range from m_LastSentLines to nextToSend and returns null when its length is
        /// 0.
        /// </summary>
        private NormalInspectionTask CreateTask(CamLineCounters nextToSend, bool inclusive)
        {
            CamLineCounters SendLines = new CamLineCounters(m_LastSentLines, nextToSend, inclusive);
            if (SendLines.Length == 0)
            {
                return null;
            }
            return new NormalInspectionTask() { StripeInfo = SendLines };
        }

        private void SendLog(NormalInspectionTask task)
        {
            // Tasks are dropped when CaptureOnly is 2.
            if (tsProductionData.Instance.CaptureOnly != 2)
            {
                Send(task);
            }
        }

        private void StoreAndLog(Int64[] pos, IntPtr[] p)
        {
            StoreStripes(pos, p);
        }
    }
}
