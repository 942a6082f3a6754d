/*
 * Passes live-window updates from a blocking queue to a callback on a single background thread
 * that runs at below-normal priority. Producers call Add, and the worker takes items in order and
 * calls the callback for each one it keeps. When the live view is set to show each frame once, the
 * worker skips runs of queued defect-free frames and records how many it skipped. It also pauses
 * 35 ms after showing a clean frame. Stop cancels the blocking Take, which ends the thread through
 * the caught cancellation exception, and the queue is kept for a later Start.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Brilato.Core;
using JalbeNix.ServiceRegistry;
using PerformanceMonitoring;
using TubeContracts.Configuration;

namespace TubeScan
{
    internal class LiveWindowUpdater
    {
        BlockingCollection<LiveWindowUpdateInfo> m_LiveWindowUpdateQueue = new BlockingCollection<LiveWindowUpdateInfo>();
        CancellationTokenSource m_LiveWindowUpdateCancellationSource;
        Thread m_LiveWindowUpdateThread;
        Action<LiveWindowUpdateInfo> m_DoUpdateLiveWindow;

        /// <summary>
        /// Returns false and keeps the existing callback when a worker thread already exists. A new
        /// thread can only be started after Stop has cleared the reference.
        /// </summary>
        public bool Start(Action<LiveWindowUpdateInfo> liveWindowUpdater)
        {
            if (m_LiveWindowUpdateThread == null)
            {
                m_DoUpdateLiveWindow = liveWindowUpdater;
                m_LiveWindowUpdateCancellationSource = new CancellationTokenSource();
                CancellationToken cancelToken = m_LiveWindowUpdateCancellationSource.Token;
                m_LiveWindowUpdateThread = new Thread(() => LiveWindowUpdateThread(cancelToken));
                m_LiveWindowUpdateThread.Priority = ThreadPriority.BelowNormal;
                m_LiveWindowUpdateThread.Name = "LiveWindowUpdater";
                m_LiveWindowUpdateThread.IsBackground = true;
                m_LiveWindowUpdateThread.Start();
                return true;
            }
            return false;
        }

        static NLog.Logger  log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Only signals cancellation and does not wait for the thread to end, so one more callback
        /// may still be running after Stop returns.
        /// </summary>
        public void Stop()
        {
            log.Info("Stopping LiveWindowUpdater.");
            NLog.LogManager.Flush();
            if (m_LiveWindowUpdateThread != null)
            {
                m_LiveWindowUpdateCancellationSource.Cancel();
                m_LiveWindowUpdateCancellationSource = null;
                m_LiveWindowUpdateThread = null;
            }
        }

        public void Add(LiveWindowUpdateInfo item)
        {
            m_LiveWindowUpdateQueue.Add(item);
        }
        /// <summary>
        /// Drains the queue without blocking, and items added at the same time by another thread
        /// may remain.
        /// </summary>
        public void Clear()
        {
            LiveWindowUpdateInfo item;
            while (m_LiveWindowUpdateQueue.TryTake(out item))
            { }
        }

        private void LiveWindowUpdateThread(CancellationToken cancelToken)
        {
            try
            {
                while (!cancelToken.IsCancellationRequested)
                {
                    LiveWindowUpdateInfo nextInfoToUpdate = m_LiveWindowUpdateQueue.Take(cancelToken);
                    int dropFrames = 0;
                    // This mode is re-read from the production data for every item, so a change
                    // takes effect on the next frame.
                    bool oneFramePerSecond = tsProductionData.Instance.NumberOfRepeatsToShowInLiveView == 1;
                    if (oneFramePerSecond && nextInfoToUpdate.InspectionWithMask.DefectType==0)
                    {
                        LiveWindowUpdateInfo clearInfo = null;
                        // Example: with clean A taken and B, C (clean) and D (defective) queued, B
                        // and C are counted and D is shown. If only clean B and C follow, TryTake
                        // fails and leaves clearInfo null, so A is shown.
                        while (m_LiveWindowUpdateQueue.TryTake(out clearInfo) && clearInfo.InspectionWithMask.DefectType==0)
                        {
                            dropFrames++;
                        }
                        if (clearInfo!=null)
                            nextInfoToUpdate = clearInfo;
                    }
                    if (dropFrames > 0)
                    {
                        m_DroppedFrames.AddMeasure(dropFrames);
                    }

                    m_DoUpdateLiveWindow(nextInfoToUpdate);
                    if (oneFramePerSecond && nextInfoToUpdate.InspectionWithMask.DefectType==0)
                    {
                        // Waits 35 ms after a clean frame to throttle the display. Frames with
                        // defects are not delayed.
                        Thread.Sleep(35);
                    }
                }
            }
            catch (OperationCanceledException ocex)
            {
                // A cancel from Stop is logged as a normal stop. Any other cancellation is logged
                // as an error, and the thread ends in both cases.
                if (ocex.CancellationToken.IsCancellationRequested)
                {
                    log.Info("LiveWindowUpdater was stopped.");
                }
                else
                {
                    log.Error(ocex,"LiveWindowUpdater was stopped unplanned.");
                }
            }
        }
        static IPerformanceMonitoringService PerfMonService
        {
            get { return ServiceExtensions.Services[ServiceType.SvcPerformanceMonitoring] as IPerformanceMonitoringService; }
        }
        /// <summary>
        /// A per-instance measure in the scan performance group that counts how many frames the
        /// worker skipped.
        /// </summary>
        IMeasure m_DroppedFrames = PerfMonService.GetMeasure(MeasureType.Scan, "Dropped Live Window Frames", "Frames/s", 1.0, null, "Strobe Processing");
    }
}
