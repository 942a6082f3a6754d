/*
 * Runs a background worker that turns roll-map selections made on the calling thread into
 * defect-image buffer updates and queued display tasks. SelectStorageIndicies, Teach and
 * ShowReferenceImage write volatile selection fields and then signal an AutoResetEvent. The worker
 * wakes, picks a branch from selectedDefectStorageIndex, reads the matching entry from the defect
 * file into the shared DefectImageBuffers, and queues a ShowDefectImageTask. Shutdown writes
 * int.MinValue into both indices, signals the event and joins the worker. Exceptions are logged
 * and posted to the SynchronizationContext captured at construction. The QLink subclass swaps the
 * thread factory and the task queue and turns on restoring of defect areas.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using NLog;
using Brilato.Core.SystemSettings;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeRecorder.DefectFile;
using TubeResources;
using TubeSystem;
using TubeSystem.Objects;
using TubeSystem.Objects.RollMap;
using static Brilato.Core.ShowDefectImageTask;

namespace Brilato.Core
{
    /// <summary>
    /// Processing and processing thread for Dynamic Roll Map. 
    /// </summary>
    public class nqDynamicRollMapProcessingClass : IDisposable
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Message leeds to execution of this method from processing thread and should be handled by Dynamic Roll Map GUI to update teaching image.
        /// </summary> 
        public event Action<DefectFileEntryData> OnTeach = (a) => { }; // empty delegate

        /// <summary>
        /// True if object has been disposed.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Defect Image Buffers
        /// </summary>
        DefectImageBuffers imageBuffers;

        /// <summary>
        /// Defect file reader.
        /// </summary>
        nqDefectFile defectFileR;

        /// <summary>
        /// Contains defects for all repeats.
        /// Access is shared between UI and processing threads from the moment of initialization.
        /// </summary>
        IDefectsInfo m_DefectInfo;

        /// <summary>
        /// True if defect files should be disposed during the Dispose method.
        /// </summary>
        bool disposeFile;

        /// <summary>
        /// True if teaching should be triggered.
        /// </summary>
        volatile bool teach;

        /// <summary>
        /// DefectFileIndex of selected entry. 
        /// == -1 if whole image is displayed.
        /// == 0 if reference image is displayed.
        /// == int.MinValue if processing thread should exit.
        /// </summary>
        volatile int selectedDefectStorageIndex = -1;
        /// <summary>
        /// Entry index used when selectedDefectStorageIndex is negative; the worker resets it to 0
        /// once it takes it, and shutdown sets it to int.MinValue.
        /// </summary>
        volatile int selectedEventStorageIndex;
        /// <summary>
        /// Lane of the current selection, snapshotted by the worker and handed to
        /// SelectDefectEntry.
        /// </summary>
        volatile int selectedLaneIndex;
        /// <summary>
        /// One bit per lane, keyed by the lane's Index. The defect and event branches snapshot it
        /// and clear it to 0, while the reference path reads it as it stands.
        /// </summary>
        volatile uint selectedDefectWasteMask;

        /// <summary>
        /// Each Set wakes the worker once. Several Sets before the worker waits collapse into a
        /// single wake, and that wake sees only the latest field values.
        /// </summary>
        private AutoResetEvent m_QueueNotifier = new AutoResetEvent(false);

        /// <summary>
        /// Exception reports are posted here; with no current context a plain
        /// SynchronizationContext is used, whose Post queues the callback to the thread pool.
        /// </summary>
        private readonly SynchronizationContext m_CreatorContext = SynchronizationContext.Current ?? new SynchronizationContext();


        /// <summary>
        /// Repeat configuration
        /// </summary>
        IRepeatConfig m_RepeatConfig;

        /// <summary>
        /// Dynamic Roll Map processing thread.
        /// </summary>
        private nqThread dynamicRollMapProcessingThread;

        /// <summary>
        /// Contructor
        /// </summary>
        /// <param name="aImageBuffers">Image buffers to be updated from the processing thread.</param>
        /// <param name="defectFile">Defect file reader to be used for loading of defect information.</param>
        public nqDynamicRollMapProcessingClass(DefectImageBuffers aImageBuffers, IRepeatConfig config, nqDefectFile defectFile, IDefectsInfo defectsInfo)
        {
            if (defectFile is null)
                throw new ArgumentNullException(nameof(defectFile));

            imageBuffers = aImageBuffers;

            // A read-only reader is wrapped in a new nqDefectFile that this object owns and
            // disposes. Any other reader belongs to the caller and is used as given.
            if (defectFile.Mode == nqDefectFile.nqDefectFileMode.ReadOnly)
            {
                disposeFile = true;
                SetDefectFile(new nqDefectFile(defectFile), defectsInfo, config);
            }
            else
            {
                SetDefectFile(defectFile, defectsInfo, config);
            }
            // Started last because the worker reads the reader, the repeat config and the defects
            // info that SetDefectFile has just stored.
            RecreateDynamicRollMapProcessingThread();
        }


        public void SelectStorageIndicies(ISelectedDefect selected, uint wasteMask)
        {
            if(selected is null)
                throw new ArgumentNullException(nameof(selected));

            // All selection fields are written before Set, so the wake caused by this call finds
            // them already updated.
            selectedDefectStorageIndex = selected.DefectStorageIndex;
            selectedEventStorageIndex = selected.EventStorageIndex;
            selectedLaneIndex = selected.Lane;
            selectedDefectWasteMask = wasteMask;
            m_QueueNotifier.Set();
        }


        /// <summary>
        /// Starts route to teach defect area to directory to prepare images for display.
        /// </summary>
        /// <param name="selected">Parameters for selection of defect.</param>
        public void Teach(SelectedDefect selected, uint wasteMask)
        {
            if (selected is null)
                throw new ArgumentNullException(nameof(selected));

            selectedDefectStorageIndex = selected.DefectStorageIndex;
            selectedEventStorageIndex = selected.EventStorageIndex;
            selectedLaneIndex = selected.Lane;
            selectedDefectWasteMask = wasteMask;
            // Consumed only on the defect-entry path: SelectDefectEntry raises OnTeach once after
            // filling the buffers and then clears the flag.
            teach = true;
            m_QueueNotifier.Set();
        }

        /// <summary>
        /// Starts route to prepare reference images for display.
        /// </summary>
        public void ShowReferenceImage(bool inverted, uint wasteMask = 0)
        {
            selectedEventStorageIndex = 0;

            // int.MaxValue makes the worker load the last reference entry and 0 makes it load the
            // first, because int.MaxValue is tested before the "> 0" branch.
            if (inverted)
                selectedDefectStorageIndex = int.MaxValue;
            else
                selectedDefectStorageIndex = 0;

            // The reference path reads this mask without clearing it, so it stays in place until
            // the next selection.
            selectedDefectWasteMask = wasteMask;

            m_QueueNotifier.Set();
        }

        #region IDisposable Support

        /// <summary>
        /// Disposes object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes object.
        /// </summary>
        /// <param name="disposing">true if method is called from Dispose. false if method is called from Finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The worker is stopped and joined before the reader is released, so it cannot
                // read a disposed file.
                ShutdownDynamicRollMapProcessingThread();

                // Only a reader this object created itself (the read-only copy) is disposed, and
                // only from Dispose(true).
                if (disposing && disposeFile)
                {
                    defectFileR?.Dispose();
                    disposeFile = false;
                    m_QueueNotifier.Dispose();
                }
                defectFileR = null;
                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer still shuts the worker down, but with disposing false the reader is left
        /// alone.
        /// </summary>
        ~nqDynamicRollMapProcessingClass()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Creates the processing thread. Derived classes may provide another thread.
        /// </summary>
        /// <returns></returns>
        protected virtual nqThread ThreadCreate()
        {
            var ui = SynchronizationContext.Current;
            // The factory builds a thread that runs DynamicRollMapProcessingThread; the QLink
            // subclass overrides this method to use its own factory.
            return nqDynamicRollMapUIProcessingThreadFactory.Instance.CreateThread(DynamicRollMapProcessingThread);
        }

        private void RecreateDynamicRollMapProcessingThread()
        {
            // Shutdown has to come first because StartDynamicRollMapProcessingThread throws when a
            // thread object still exists.
            ShutdownDynamicRollMapProcessingThread();
            StartDynamicRollMapProcessingThread();
        }

        /// <summary>
        /// Stops the processing thread and waits until it has exited.
        /// </summary>
        private void ShutdownDynamicRollMapProcessingThread()
        {
            if (dynamicRollMapProcessingThread != null)
            {
                log.Info("Try to shutdown {0} with sequency ID {1}.", dynamicRollMapProcessingThread.Name, dynamicRollMapProcessingThread.uniqueSequencyID);
                // Trace: WaitOne returns, but no branch matches (int.MinValue is neither > 0 nor
                // 0, and the event index is not > 0). The worker sleeps 1 ms, the while test fails
                // and the thread ends, so Join returns.
                selectedDefectStorageIndex = int.MinValue;
                selectedEventStorageIndex = int.MinValue;
                m_QueueNotifier.Set();
                dynamicRollMapProcessingThread.Join();
                // Clears a signal left over from the exit request so a newly created worker does
                // not wake at once.
                m_QueueNotifier.Reset();
                log.Info("{0} with sequency ID {1} is terminated normally.", dynamicRollMapProcessingThread.Name, dynamicRollMapProcessingThread.uniqueSequencyID);
                // Nulling the field lets StartDynamicRollMapProcessingThread create a new thread.
                dynamicRollMapProcessingThread = null;
            }
        }

        private void StartDynamicRollMapProcessingThread()
        {
            if (dynamicRollMapProcessingThread is null)
            {
                log.Info(StartString);
                dynamicRollMapProcessingThread = ThreadCreate();
                log.Info("{0} ID {1} is created.", dynamicRollMapProcessingThread.Name, dynamicRollMapProcessingThread.uniqueSequencyID);
                dynamicRollMapProcessingThread.Start();
            }
            else
            {
                throw new Exception(string.Format("{0} Processing Object is already created!", dynamicRollMapProcessingThread.Name));
            }
        }


        /// <summary>
        /// On .NET Framework, HandleProcessCorruptedStateExceptions lets the catch below also see
        /// corrupted-state exceptions such as access violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, STAThread]
        #region ProcessingThread
        /// <summary>
        ///Dynamic Roll Map Processing thread.
        /// </summary>
        /// <param name="aThreadId"> Sequesce ID of thread.</param>
        internal void DynamicRollMapProcessingThread(int aThreadId)
        {
            int threadID = aThreadId;

            log.Info("{0} with sequency ID {1} started.", Thread.CurrentThread.Name, threadID);

            // The exit value is checked only between passes, so a pass that is already running
            // finishes first.
            while (selectedDefectStorageIndex != int.MinValue)
            {
                try
                {

                    // Blocks until a selection method or shutdown signals the event.
                    m_QueueNotifier.WaitOne();

                    // The order of the tests matters. int.MaxValue must be tested before "> 0",
                    // and the event branch is reached only when the defect index is negative, for
                    // example -1.
                    if (selectedDefectStorageIndex == int.MaxValue)
                    {
                        SelectLastReferenceEntry();
                    }
                    else if (selectedDefectStorageIndex > 0)
                    {
                        var savedSelectedDefectStorageIndex = selectedDefectStorageIndex;
                        var savedSelectedDefectWasteMask = selectedDefectWasteMask;
                        var savedselectedLaneIndex = selectedLaneIndex;
                        selectedDefectWasteMask = 0;
                        // Resets the index to 0 only if it still holds the snapshot. A newer index
                        // written in the meantime survives and is handled on the next wake.
                        // Example: index 42 is loaded as entry 42 and then becomes 0.
                        Interlocked.CompareExchange(ref selectedDefectStorageIndex, 0, savedSelectedDefectStorageIndex); // so that we dont hit this branch until a the app sets a new index
                        SelectDefectEntry(savedSelectedDefectStorageIndex, savedSelectedDefectWasteMask, savedselectedLaneIndex);
                    }
                    else if (selectedDefectStorageIndex == 0)
                    {
                        SelectFirstReferenceEntry();
                    }
                    else if (selectedEventStorageIndex > 0)
                    {
                        // Event selection: the event index is taken and reset to 0, the defect
                        // index moves from -1 to 0 only if it is still -1, and the event index is
                        // then loaded as an entry index through SelectDefectEntry.
                        var savedSelectedDefectEventStorageIndex = selectedEventStorageIndex;
                        selectedEventStorageIndex = 0;
                        var savedSelectedDefectWasteMask = selectedDefectWasteMask;
                        var savedselectedLaneIndex = selectedLaneIndex;
                        selectedDefectWasteMask = 0;
                        Interlocked.CompareExchange(ref selectedDefectStorageIndex, 0, -1); // so that we dont hit this branch until a the app sets a new index
                        SelectDefectEntry(savedSelectedDefectEventStorageIndex, savedSelectedDefectWasteMask, savedselectedLaneIndex);
                    }

                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    // The catch sits inside the loop, so the worker keeps running after the error
                    // is reported.
                    log.Error(ex, "Rollmap processing thread died");
                    // The name is captured on the worker, because the posted callback runs on
                    // another thread where Thread.CurrentThread is different.
                    string threadName = Thread.CurrentThread.Name;
                    m_CreatorContext.Post((state) =>
                        nqExceptionHandler.HandleExceptionWithID(threadName, ex, threadID), null);
                }
            }
        }

        /// <summary>
        /// Loads one entry in a fixed order: reference image, then the defect image and its areas,
        /// the mask, the optional areas, the final defect image, the zoom box, the teach event and
        /// the display task. A read that returns false shows a message and stops the chain.
        /// </summary>
        private void SelectDefectEntry(int aDefectEntryIndex, uint wasteMask, int lane)
        {
            try
            {

                if (!defectFileR.ReadReferenceEntry(aDefectEntryIndex))
                {
                    ShowDefectFileReadFailedMessage();
                    return;
                }

                defectFileR.CurrentEntry.AsReferenceImageToBuffer(imageBuffers.ReferenceImage);
                // The defect buffer first receives the reference image; ReadDefectEntry then
                // writes the defect data over it.
                defectFileR.CurrentEntry.AsReferenceImageToBuffer(imageBuffers.DefectImage);

                if (!defectFileR.ReadDefectEntry(aDefectEntryIndex, imageBuffers.DefectImage, out var defectAreas))
                {
                    ShowDefectFileReadFailedMessage();
                    return;
                }

                defectFileR.CurrentEntry.AsDefectMaskToByteBuffer(
                    refBuffer: imageBuffers.DefectMaskImage, 
                    showBlobsInZoneColorsAfterSelectionOfRollmapDefect: ZoneProcessingSystemSettings.ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect);

                // False in the base class and true in nQLinkDynamicRollMapProcessingClass, which
                // draws the read defect areas into the mask buffer.
                if (RestoreDefectAreas)
                {
                    defectFileR.CurrentEntry.DefectAreasToByteBuffer(
                        imageBuffers.DefectMaskImage, defectAreas,
                        ZoneProcessingSystemSettings.ShowBlobsInZoneColorsAfterSelectionOfRollmapDefect);
                }

                defectFileR.CurrentEntry.AsDefectImageToBuffer(imageBuffers.DefectImage);

                Rectangle? bounding = null;

                // The bounding box is built only when a repeat config exists and auto zoom is not
                // Off; otherwise the task gets null.
                if(m_RepeatConfig is not null)
                {
                    var zoomSetting = ServiceExtensions.Settings[SettingsType.DefectViewSettings] as IDefectViewSettings;
                    if(zoomSetting is not null && zoomSetting.AutoZoomMode != AutoZoomMode.Off)
                    {
                        // Starts from the bounds of all blobs and unions in the full-height
                        // rectangle of each lane whose bit is set. Example: wasteMask 0b10 with
                        // lanes of Index 0 and 1 adds only lane 1.
                        bounding = defectFileR.CurrentEntry.AllBlobsBounds; //start with defect box
                        for(lane = 0; lane < m_RepeatConfig.WebLanes.Length; lane++)
                        {
                            int laneIndex = m_RepeatConfig.WebLanes[lane].Index;
                            // wasteMask is 32 bits wide, so a lane with Index 32 or higher never
                            // has its bit set and is skipped.
                            if((wasteMask & (1L << laneIndex)) == 0)
                                continue;

                            // The lane rectangle spans from row 0 to the rows in use of the
                            // reference image.
                            var web = m_RepeatConfig.WebLanes[lane].GetRect(0, imageBuffers.ReferenceImage.RowsInUse);
                            if (bounding.HasValue)
                                bounding = System.Drawing.Rectangle.Union(bounding.Value, web);
                            else
                                bounding = web;
                        }
                    }
                }

                if (teach)
                {
                    // Raised on the worker thread after all buffers are filled. Handlers run there
                    // synchronously, and the empty default delegate makes a null check
                    // unnecessary.
                    OnTeach(defectFileR.CurrentEntry);
                    teach = false;
                }

                // The disabled-lanes mask comes from the defects info for this entry's repeat
                // number and the configured lane count.
                TriggerShowImage(defectFileR.CurrentEntry, wasteMask, m_DefectInfo.GetDisabledLanesMask(
                        (int)defectFileR.CurrentEntry.CurrentRepeatNumber, m_RepeatConfig.LaneCount), bounding, defectAreas);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Failed to select defect entry. Index: {0}, WasteMask: {1}, Lane: {2}", aDefectEntryIndex, wasteMask, lane);
                string threadName = Thread.CurrentThread.Name;
                m_CreatorContext.Post(
                    (state) => nqExceptionHandler.HandleExceptionWithID(threadName, ex, dynamicRollMapProcessingThread.uniqueSequencyID), null);
            }
        }

        private void SelectLastReferenceEntry()
        {

            try
            {
                // A failed read shows a message only when the file has a reference (see
                // ShowDefectFileReadFailedMessage) and leaves the buffers unchanged.
                if (!defectFileR.ReadLastReference())
                {
                    ShowDefectFileReadFailedMessage();
                    return;
                }

                var defectFileEntry = defectFileR.CurrentEntry;

                ShowReferenceImage(defectFileEntry);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Failed to select last reference entry");
                string threadName = Thread.CurrentThread.Name;
                m_CreatorContext.Post(
                    (state) => nqExceptionHandler.HandleExceptionWithID(threadName, ex, dynamicRollMapProcessingThread.uniqueSequencyID), null);
            }
        }

        private void SelectFirstReferenceEntry()
        {

            try
            {
                if (!defectFileR.ReadFirstReference())
                {
                    ShowDefectFileReadFailedMessage();
                    return;
                }

                var defectFileEntry = defectFileR.CurrentEntry;

                ShowReferenceImage(defectFileEntry);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Failed to select last reference entry");
                string threadName = Thread.CurrentThread.Name;
                m_CreatorContext.Post(
                    (state) => nqExceptionHandler.HandleExceptionWithID(threadName, ex, dynamicRollMapProcessingThread.uniqueSequencyID), null);
            }
        }

        /// <summary>
        /// The reference image fills both image buffers, and the mask is blanked by setting its
        /// used size to 0 × 0. No bounding box and an empty area list are sent with the task.
        /// </summary>
        private void ShowReferenceImage(DefectFileEntryData aEntryData)
        {
            aEntryData.AsReferenceImageToBuffer(imageBuffers.ReferenceImage);
            aEntryData.AsReferenceImageToBuffer(imageBuffers.DefectImage);

            imageBuffers.DefectMaskImage.ColumnsInUse = 0;
            imageBuffers.DefectMaskImage.RowsInUse = 0;

            TriggerShowImage(aEntryData, selectedDefectWasteMask, m_DefectInfo.GetDisabledLanesMask(
                            (int)aEntryData.CurrentRepeatNumber, m_RepeatConfig.LaneCount), null, Array.Empty<DefectAreaHeaderV3>());

        }

        protected virtual bool RestoreDefectAreas => false;

        /// <summary>
        /// Bundles the entry's registration quality, repeat number, masks and shared buffers into
        /// one task. min defaults to null, and every caller here leaves it that way.
        /// </summary>
        private void TriggerShowImage(DefectFileEntryData aEntryData, uint wasteMask, uint disabledLanesMask,
                    Rectangle? defectBox, IEnumerable<DefectAreaHeaderV3> defectAreas, Rectangle? min = null)
        {


            ShowDefectImageTask task = new ShowDefectImageTask()
            {
                RegQuality = aEntryData.RegQuality,
                WasteMask = wasteMask,
                DisabledLanesMask = disabledLanesMask,
                RepeatConfig = m_RepeatConfig,
                DefectImages = imageBuffers,
                MinDefectRectangle = min,
                DefectAreas = defectAreas,
                DefectBoundingBox = defectBox,
                Repeat = (int)aEntryData.CurrentRepeatNumber
            };

            // The base class adds the task to SequentialTasks.ConcurrentTasks; the QLink subclass
            // adds it to ConcurrentTasksQLink instead.
            NotifyThread(task);
        }

        private void ShowDefectFileReadFailedMessage()
        {
            // Without a reference in the file, a failed read produces no message at all.
            if (defectFileR.HasReference)
            {
                nqMessageBox.Show(UserMessages.DEFECTFILE_READ_DEFECT_FAILED, nqMessageBox.nqMessageBoxButton.OK, true);
            }
        }

        protected virtual void NotifyThread(ShowDefectImageTask task)
        {
            SequentialTasks.ConcurrentTasks.Add(task);
        }

        #endregion

        /// <summary>
        /// Method to set reader of defect file.
        /// </summary>
        /// <param name="defectFile">Defect file reader to be used for loading of defect information.</param>
        /// <param name="repeatConfig"></param>
        public void SetDefectFile(nqDefectFile defectFile, IDefectsInfo defectInfo, IRepeatConfig repeatConfig)
        {
            // disposeFile stays as set at construction, so Dispose acts on whichever reader is
            // stored here at that time.
            this.defectFileR = defectFile;
            m_RepeatConfig = repeatConfig;
            m_DefectInfo = defectInfo;
        }

        public ThreadState? ThreadState
        {
            // Null when no worker thread exists, for example after Dispose.
            get { return dynamicRollMapProcessingThread?.ThreadState; }
        }

        protected virtual string StartString { get { return "Try to create and start Dynamic Roll Map processing thread."; } }

        /// <summary>
        /// Looked up from the settings registry on every access, so later changes to that setting
        /// take effect on the next defect selection.
        /// </summary>
        private static IZoneProcessingSystemSettings ZoneProcessingSystemSettings => ServiceExtensions.Settings[SettingsType.ZoneProcessingSystemSettings] as IZoneProcessingSystemSettings;

    }


    /// <summary>
    /// Same worker as the base class, but it uses the QLink thread factory and queue, and it
    /// redraws the defect areas read from the file into the mask.
    /// </summary>
    public class nQLinkDynamicRollMapProcessingClass : nqDynamicRollMapProcessingClass
    {
        protected override bool RestoreDefectAreas => true;

        public nQLinkDynamicRollMapProcessingClass(DefectImageBuffers aImageBuffers, 
            IRepeatConfig config, nqDefectFile aDefectFileW, IDefectsInfo defectInfo)
            : base(aImageBuffers, config, aDefectFileW, defectInfo)
        {
        }

        protected override nqThread ThreadCreate()
        {
            var ui = SynchronizationContext.Current;
            return nqQLinkRollMapUIProcessingThreadFactory.Instance.CreateThread(DynamicRollMapProcessingThread);
        }

        protected override string StartString { get { return "Try to create and start QLink Roll Map processing thread."; } }

        protected override void NotifyThread(ShowDefectImageTask task)
        {
            SequentialTasks.ConcurrentTasksQLink.Add(task);
        }

    }
}
