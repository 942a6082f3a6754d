#region Usings

using System;
using System.Threading;
using TubeContracts.Enums;
using TubeContracts.Hardware;
using TubeContracts.Communication;
using System.Collections.Generic;
using VisionInterface;
using TubeSystem;
using TubeSystem.Objects;
using TubeUtilities;
using Brilato.Core.SystemSettings;
using TubeContracts.Configuration;
using JalbeNix.Utils;
using NLog;
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System.Linq;
using AuxiliaryFunctions.Extensions;


#endregion

namespace Brilato.Core.SystemQueues
{
    /// <summary>
    /// Ring buffer of signal entries ordered by SignalPosition (a line stamp). Process is meant to
    /// be called once per acquired stripe, and it drives IO when the web reaches the top entry.
    /// Every public mutation takes _mSynObj, because waste start/stop events arrive from the waste
    /// removal service.
    /// </summary>
    public class nqSignalQueue : nqRingBufferWithPriority<nqSignalEntry, long>
    {

        private static Logger log = LogManager.GetCurrentClassLogger();

        #region Public Events

        public event Action<nqSignalEntry, long, long> EvtReachedSignal = (a, b, c) => { };

        #endregion
        #region Protected Fields
        protected uint laneMaskSavedForSwitch;
        protected ISignalOutputContext context;

        #endregion Protected Fields

        #region Private Fields

        /// <summary>
        /// Repeat IDs the user asked to skip. Skippable entries with these IDs are dequeued without
        /// output. The set is cleared whenever entries are removed or the queue is cleared.
        /// </summary>
        private HashSet<int> m_Skipped = new HashSet<int>();
        private SignalTypes lastSignalType;
        private bool mUseDurationTimer;
        private int mDurationTimerIntervalMs;
        private nqTimer mTimer;
        private bool m_LastOutputEnabled;
        /// <summary>
        /// Entries held back between waste start and waste stop. At stop they are reinserted,
        /// shifted by the waste length.
        /// </summary>
        private List<nqSignalEntry> m_WasteModeShiftEntries;
        private bool m_IsQLinkRewinder;
        private WasteRewinderSignals m_WasteRewinderSignals = new WasteRewinderSignals();
        private IWasteRemovalDetection m_WasteRemovalService = ServiceExtensions.Services[ServiceType.WasteRemovalDetection] as IWasteRemovalDetection;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Capacity is passed to the base ring buffer. The waste cache is pre-sized to MaxQueueSize
        /// so that caching never has to grow it.
        /// </summary>
        public nqSignalQueue(ISignalOutputContext signalOutputContext) : base(65537)
        {
            context = signalOutputContext;

            // Initialize the timer
            mTimer = new nqTimer();
            // One-shot timer. When a duration is configured, it resets the outputs after
            // SignalDurationTime_ms even if no further lines arrive.
            mTimer.Mode = TimerMode.OneShot;
            mTimer.Resolution = 10;
            mTimer.Tick += new EventHandler(mTimer_Tick);

            m_WasteModeShiftEntries = new List<nqSignalEntry>(MaxQueueSize);

            if(m_WasteRemovalService != null)
            {
                m_WasteRemovalService.OnWasteStart += (Invoker<int, long>)new Action<int, long>(WasteRemovelService_OnWasteStart);
                m_WasteRemovalService.OnWasteStop += (Invoker<long>)new Action<long>(WasteRemovelService_OnWasteStop);
            }

            if(ServiceExtensions.Services[ServiceType.License] is ILicenseService licenseService)
            {
                m_IsQLinkRewinder = licenseService.IsQLinkRewinder();
            }
        }
        protected int SignalDurationCounter;
        protected bool lastSignalState;
        #endregion Public Constructors

        #region Public Properties

        /// <summary>
        /// Null means the output duration is counted in stripes by Process. A value switches to the
        /// timer, and the stripe counter is then only used to time the reset against the next
        /// signal.
        /// </summary>
        public int? SignalDurationTime_ms
        {
            get
            {
                if(!mUseDurationTimer) {
                    return null;
                }
                else {
                    return mDurationTimerIntervalMs; }
            }
            set
            {
                lock(_mSynObj) {
                    // Stopped first so that a pending tick from the old interval cannot reset
                    // outputs under the new setting.
                    mTimer.Stop();

                    if(!value.HasValue) {
                        mUseDurationTimer = false;
                        mDurationTimerIntervalMs = 0;
                    }
                    else {
                        mUseDurationTimer = true;
                        mDurationTimerIntervalMs = value.Value;
                    }
                }
            }

        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Caching must happen before FetchStart. Both run under the lock, so Process never sees a
        /// half-removed queue.
        /// </summary>
        private void WasteRemovelService_OnWasteStart(int offsetRepeats, long processedLines)
        {
            lock (_mSynObj)
            {
                CacheWasteModeShiftEntries(processedLines, m_WasteRemovalSettings.WasteOffsetLines);
                m_WasteRewinderSignals.FetchStart(processedLines, m_WasteRemovalSettings.WasteOffsetLines, Queue);
            }
        }


        /// <summary>
        /// Looks for entries related to waste removal procedure and caches them for later reinsertion once waste procedure stops.
        /// </summary>
        /// <param name="processedLines">Current amount of processed lines.</param>
        /// <param name="wasteOffsetLines">Configured waste offset in lines.</param>
        private void CacheWasteModeShiftEntries(long processedLines, long wasteOffsetLines)
        {
            // Stays 0 if the walk ends without hitting a rewind or empty entry. In that case only
            // WasteModeShift entries are removed below.
            long breakCondition = 0;
            long topPos = TopPosition;
            // An empty queue or an invalid top position leaves nothing to cache.
            if (topPos < 0 || topPos >= Queue.Length || Count() <= 0) return;
            nqSignalEntry entry = Queue[topPos];
            for (int x = 0; x < MaxQueueSize; x++)
            {
                // Caches entries that are waste-shifted, as long as they are still pending
                // (position > 0).
                if(entry.WasteModeShift && entry.SignalPosition > 0)
                {
                    m_WasteModeShiftEntries.Add(entry);
                }
                else if (entry.SignalType.HasFlag(SignalTypes.RewindPosition))
                {
                    // The walk stops at the rewind position, and non-forced entries before it are
                    // discarded below.
                    breakCondition = entry.SignalPosition;
                    break;
                }
                else if (entry.SignalPosition <= 0)
                {
                    // A free slot (position 0) ends the walk. For example, with 10000 processed
                    // lines and a 300-line offset, non-forced entries below line 9700 are dropped.
                    breakCondition = processedLines - wasteOffsetLines;
                    break;
                }
                     
                topPos++;
                // Wraps around the ring. The walk is capped at MaxQueueSize steps.
                entry = Queue[topPos % Queue.Length];
            }

            // Removes what was cached, plus the non-forced entries before the break position, so
            // they cannot fire during waste. Inspection-forced entries stay queued.
            RemoveEntries(p => p.WasteModeShift || (!p.SignalType.HasFlag(SignalTypes.InspectionForced) && p.SignalPosition < breakCondition));
            log.Info("Cached signals due to waste start: {0}", m_WasteModeShiftEntries);
        }

        private void WasteRemovelService_OnWasteStop(long processedLines)
        {
            lock (_mSynObj)
            {
                m_WasteRewinderSignals.FetchStop(processedLines);
                // Each cached entry moves down the web by the removed length (StopLines -
                // StartLines). For example, start at 5000 and stop at 5800 shifts line 6000 to
                // 6800. OrderedInsert keeps the queue sorted by position.
                for (int i = 0; i < m_WasteModeShiftEntries.Count; i++)
                {
                    var entry = m_WasteModeShiftEntries[i];
                    entry.SignalPosition += m_WasteRewinderSignals.Length;
                    OrderedInsert(ref entry);
                }
                
                // Cleared so the next waste cycle starts with an empty cache and does not insert
                // entries twice.
                m_WasteModeShiftEntries.Clear();
            }
        }


        /// <summary>
        /// With a synced QLink rewinder, only non-forced entries are dropped. Outputs are left
        /// untouched if forced entries remain, and a full reset happens only when nothing is left.
        /// </summary>
        public override void Clear()
        {
            lock (_mSynObj)
            {
            if(m_IsQLinkRewinder)
            {
                if(ServiceExtensions.Services[ServiceType.QLinkRewinder] is IQLinkRewinder qLinkRewinder && qLinkRewinder.Synced)
                {
                    //only remove qlink signals on clear
                    RemoveEntries(s => !s.SignalType.HasFlag(SignalTypes.InspectionForced));

                    if (Count() != 0)
                    {
                        log.Info("Only removed qlink signals from queue");
                        return;
                    }
                }
            }
            mTimer.Stop();
            laneMaskSavedForSwitch = 0;

            // The timer and saved lane mask are reset before the base clear, so no stale switch or
            // tick acts on the next signal.
            context.CurrentStrategy.ResetIO(true);
            m_Skipped.Clear();
            base.Clear();
            log.Info("Completely cleared signal from queue.");
            }
        }

        private long TopSignalPosition
        {
            get
            {
                long topPos = TopPosition;
                return Queue[topPos].SignalPosition;
            }
        }


        protected internal override void OnBeforeDequeue(long position)
        {
            // Position 0 marks a free slot. Process and the waste walk treat a position of 0 or
            // less as empty.
            Queue[position].SignalPosition = 0;
        }
        /// <summary>
        /// Drops every entry at or below the given line stamp. These entries can no longer be
        /// reached.
        /// </summary>
        public void ClearOldEntries(long aLineStamp)
        {
            lock (_mSynObj)
            {
                Thread.MemoryBarrier();

                while (!IsEmpty() && TopSignalPosition <= aLineStamp)
                {
                    Dequeue();
                }

                Thread.MemoryBarrier();
            }
        }

        /// <summary>
        /// Returns true when the IO image may have changed and needs refreshing. isSetSignal
        /// reports whether an enabled signal fired on this call.
        /// </summary>
        public bool Process(out bool isSetSignal, long aAcquiredLines, int aSignalDuration_stripes, long aPresetSignalDistance_lines = -1, long aFinalStopDistance_lines = 0)
        {
            lock (_mSynObj)
            {
                isSetSignal = false;

                // Sets the signal
                bool lIoImageChangedSet = false;

                // Resets the signal
                bool lIoImageChangedReset = false;
                bool lIoImageChangedPreset = false;

                Thread.MemoryBarrier();

                // Dequeue the entries that are overrun (decided by the current line count and configured waste offset) 
                // otherwise the queue might contain entries with line stamps that are always smaller and never reached
                // and hence the signal queue will be blocked forever. This was observed in the scenario when a waste
                // removal service sends a start/stop lines where STOP lines are from many STOP events
                DequeueOverrunSignals(aAcquiredLines, aFinalStopDistance_lines);

                // Take the top position.
                long topPos = TopPosition;

                // The next possible positions on line based model
                long topSignalPosition = Queue[topPos].SignalPosition;

                // In Force6Lanes mode this is twice the input duration, and the lane switch
                // happens at half of it.
                int actualSignalDuration_stripes = context.GetActualSignalDurationInStripes(aSignalDuration_stripes);
              
                // The preset (for example slow-down before final stop) fires once the top signal
                // is within the preset distance. A position of 0 or less means the queue is empty.
                if (context.CurrentPresetStrategy != null && 
                    aPresetSignalDistance_lines > 0  && 
                    aAcquiredLines + (aPresetSignalDistance_lines + aFinalStopDistance_lines) > topSignalPosition && topSignalPosition > 0)
                {
                    // DequeuedSkipped can dequeue the top entry as a side effect, which is why the
                    // top is read again below.
                    if (!DequeuedSkipped(topPos) && CheckEnabled(topPos))
                    {
                        lIoImageChangedPreset |= PresetIO();
                    }
                    else
                    {
                        lIoImageChangedReset |= context.CurrentPresetStrategy.ResetIO(true);
                        log.Info($"SignalQueue: aPresetSignalDistance_lines > 0 && DequeuedSkipped && !m_SignalOutputSettings.IsEnabled; ResetRefresh = {lIoImageChangedReset}");
                    }
                }

                // We need to get this again, since the IO runs longer, and besides, there
                // might also be more signals.
                topPos = TopPosition;
                topSignalPosition = Queue[topPos].SignalPosition;
                // this is the mask that was stored along with the signal (when added to queue) and so should be always
                // applied irrespective of what is configured now (unless forced for FSMode)
                var currentLaneMask = Queue[topPos].LaneMask;

                // Waste offset is added to help avoid miss of signals in case where
                // a waste start (possibly from very few lines before due to higher detection position) and stop signals cause
                // shifting of all the entries in queue and thus making a signal irrelevant by the end of line position below
                // Code  below implements this FIFO queue logic
                if (aAcquiredLines + aFinalStopDistance_lines > topSignalPosition && topSignalPosition > 0 && !DequeuedSkipped(topPos))
                {
                    log.Trace("nqSignalQueue.Process: iReadPos = {0}; iQueueTop = {1}", topPos, topSignalPosition);

                    bool lIsEnabled = CheckEnabled(topPos);

                    // A counter of 0 means no signal is active, so the top entry fires now. A
                    // nonzero counter while the next signal is already due forces a reset first.
                    // The new entry then fires on the following call, so back-to-back signals
                    // still get an edge.
                    if (SignalDurationCounter == 0)
                    {
                        // Read the queue
                        nqSignalEntry lEntry = Queue[topPos];

                        // Dequeue the entry
                        Dequeue();

                        isSetSignal = lIsEnabled;

                        // in line based queue with both simulated and encoder line stamps, the signal queue can never be empty when "Set" signal
                        // is requested; so we have to compute the correct time for reset signal based on if there is an upcoming signal after
                        // our signal duration and if so, then we subtract that distance in lines from our duration.
                        // NOTE: we use duration of 1 for ZeroLengths
                        if (!mUseDurationTimer)
                        {
                            // even if the top position push is disabled we still need timer counter as we rely on that for this 
                            // SIG_SYS_1287: Wrong behavior with log header Time information and SignalBox 
                            SignalDurationCounter = actualSignalDuration_stripes;
                        }
                        else
                        {
                            if (IsEmpty())
                            {
                                SignalDurationCounter = aSignalDuration_stripes;
                            }
                            else 
                            {
                                long nextPos = TopPosition;
                                // Stripes until the next queued signal, rounded, plus one. For
                                // example, a next signal 450 lines ahead with a stripe height of
                                // 100 gives 5 stripes. With a 3-stripe duration the counter
                                // becomes max(1, 2) = 2.
                                int distInStripes = (int)(Math.Round((double)(Queue[nextPos].SignalPosition - aAcquiredLines - aFinalStopDistance_lines) / GD.Settings.CameraStripeHeight_lines) + 1);
                                SignalDurationCounter = Math.Max(1, distInStripes - aSignalDuration_stripes);
                            }

                            mTimer.ReStartInterval((uint)mDurationTimerIntervalMs);
                        }

                        // In timer mode the IO is driven when enabled and the timer was started.
                        // Without the timer it is driven when enabled.
                        if (lIsEnabled && (!mUseDurationTimer || mTimer.IsRunning))
                        {
                            laneMaskSavedForSwitch = currentLaneMask;
                            lastSignalType = lEntry.SignalType;
                            lIoImageChangedSet |= SetIO(currentLaneMask);
                        }

                        // WastePosition and RewindPosition entries toggle InWaste as the web
                        // passes them.
                        if (lEntry.SignalType.HasFlag(SignalTypes.WastePosition))
                        {
                            InWaste = true;
                        }
                        else if (lEntry.SignalType.HasFlag(SignalTypes.RewindPosition))
                        {
                            InWaste = false;
                        }

                        EvtReachedSignal?.Invoke(lEntry, aAcquiredLines, topPos);

                    }
                    else
                    {
                        // Ensure that the signals are reset.
                        SignalDurationCounter = 0;

                        if ((lIsEnabled && !mUseDurationTimer) || !mTimer.IsRunning)
                        {
                            lIoImageChangedReset |= ResetIO();
                            log.Info($"SignalQueue: SignalDurationCounter != 0 && !mUseDurationTimer || !mTimer.IsRunning; ResetRefresh = {lIoImageChangedReset}");
                        }
                    }
                }
                else if (SignalDurationCounter > 0)
                {
                    SignalDurationCounter--;
                    if (SignalDurationCounter == 0)
                    {
                        if (!mUseDurationTimer || !mTimer.IsRunning)
                        {
                            lIoImageChangedReset |= ResetIO();
                            log.Info($"SignalQueue: SignalDurationCounter > 0 -> SignalDurationCounter == 0 && !mUseDurationTimer; ResetRefresh = {lIoImageChangedReset}");
                        }
                    }
                    else if(m_IOControlSettings.DefectControlMethod == DefectSignalOutputMethod.Force6Lanes && SignalDurationCounter == actualSignalDuration_stripes / 2)
                    {
                        lIoImageChangedReset |= SwitchIO(laneMaskSavedForSwitch);
                    }
                }

                // A top position of 0 means the ring holds no live entries, so the empty state is
                // synced.
                if (TopSignalPosition == 0)
                {
                    SetEmpty();
                }

                // Any set or reset in this call needs a refresh. A
                // preset change always counts.
                bool outdated = lIoImageChangedSet || lIoImageChangedReset || lIoImageChangedPreset;

                // if there is any possibility that the signal IO values changed, then we need to update the previous VALID state of 
                // output enabled setting too; This is to prevent an unnecessary reset at the time that signal IO is completely reset
                // to default state. This could happen when someone modifies the output signal enable but didn't configure IO method
                // for the current selected IO strategy!; We don't need to worry about the reverse scenario - when someone enables
                // output signals and configured IO method but didn't enable output signals, since our logic will defer the enabling
                // of signals
                return ResetIfRequired() || outdated;
            }
        }

        /// <summary>
        /// The argument is not used. The check depends only on the queue being non-empty and on the
        /// global output switch.
        /// </summary>
        private bool CheckEnabled(long iReadPos)
        {
            //here we are purely checking if signals are desired by user - this will control
            //if strategy's output signal method is used or preset signal method is used
            //but these should only work to enable/disable what is created to be sent - so here there is no concern
            //about individual signal oriented enable/disable since these will affect only creation
            return Count() > 0 && m_IOControlSettings.OutputSignalsEnabled;
        }

        /// <summary>
        /// Resets the IO once, on the edge where output becomes disabled. Enabling again takes
        /// effect on the next signal.
        /// </summary>
        private bool ResetIfRequired()
        {
            //based on the current state of inspection if previous state wasn't equivalent we are going to reset signal ios depending on what we
            //send out for default
            bool state = GD.Production.InspectionEnabled && m_IOControlSettings.OutputSignalsEnabled
                && (m_IOControlSettings.DefectControlEnabled || m_IOControlSettings.RewinderControlEnabled);

            if (state != m_LastOutputEnabled)
            {
                m_LastOutputEnabled = state;
                if (!state)
                {
                    bool reset = ResetIO();
                    log.Info($"SignalQueue: ResetIfRequired(); ResetRefresh = {reset}");
                    return reset;
                }
            }
            return false;
        }
       
        private void DequeueOverrunSignals(long aAcquiredLines, long aFinalStopDistance_lines)
        {

            // Only runs during waste. Forced non-rewind entries that fall behind the current line
            // minus the waste offset are dropped, so they cannot block the queue.
            if (m_WasteRewinderSignals.Running)
            {
                nqSignalEntry entry = Queue[TopPosition];
                //we only dequeue inspection forced signals
                //non forced ones will be orphaned once they are overrun and then we need to rely on
                //timeout to reset the signals (which happens before each signal to avoid)
                while (entry.SignalType.HasFlag(SignalTypes.InspectionForced) && !entry.SignalType.HasFlag(SignalTypes.RewindPosition) && (aAcquiredLines + aFinalStopDistance_lines - m_WasteRemovalSettings.WasteOffsetLines) > entry.SignalPosition)
                {
                    Dequeue();
                    entry = Queue[TopPosition];
                    log.Info($"Dequeued overrun signal: repeat number {entry.RepeatID}, type: {entry.SignalType}, WasteModeShifted: {entry.WasteModeShift}, skippable: {entry.IsSkipable}, signal position: {entry.SignalPosition}");
                }
            }
        }

        /// <summary>
        /// Any removal invalidates the skip set, because it is keyed by repeat ID rather than by
        /// slot.
        /// </summary>
        public override void RemoveEntries(Func<nqSignalEntry, bool> condition)
        {
            lock (_mSynObj)
            {
                base.RemoveEntries(condition); 
                m_Skipped.Clear();
            }
        }

        /// <summary>
        /// Marks the repeat for skipping only when a pending forced entry with that repeat ID
        /// exists. The return value reflects the last Add, so a repeat that was already marked
        /// returns false.
        /// </summary>
        public bool SkipWorkflowSignal(SelectedDefect defect)
        {
            bool removed = false;
            lock (_mSynObj)
            {
                nqSignalEntry[] entries = Queue.Where(p => p.SignalType.HasFlag(SignalTypes.InspectionForced) && p.RepeatID == defect.DefectPosition)
                    .ToArray();

                for (int i = 0; i < entries.Length; i++)
                {
                    if (entries[i].SignalPosition > 0)
                    {
                        removed = m_Skipped.Add((int)defect.DefectPosition);
                    }
                }
            }
            return removed;
        }

        #endregion Public Methods
        #region Protected Methods

        protected virtual bool SetIO(uint laneMask)
        {
            context.CurrentStrategy.SetIO(laneMask);
            return true;
        }

        protected virtual bool ResetIO()
        {
            context.CurrentStrategy.ResetIO(false);
            context.CurrentPresetStrategy?.ResetIO(false);
            return true;
        }

        protected bool PresetIO()
        {
            context.CurrentPresetStrategy.SetIO(0);
            return true;
        }

        protected virtual bool SwitchIO(uint laneMask)
        {
            context.CurrentStrategy.SwitchIO(laneMask);
            return true;
        }
        #endregion Protected Methods

        #region Private Methods
        /// <summary>
        /// Consumes the top entry when it is skippable and its repeat was marked. A true result
        /// means the top has moved.
        /// </summary>
        private bool DequeuedSkipped(long topPos)
        {
            int repeatIndex = Queue[topPos].RepeatID;
            if (Queue[topPos].IsSkipable &&
                  m_Skipped.Any(p => p == repeatIndex))
            {
                Dequeue();
                log.Trace("nqSignalQueue.DequeueSkipped: RepeatIndex = {0}", repeatIndex);
                return true;
            }
            return false;
        }

        private void mTimer_Tick(object sender, EventArgs e)
        {
            context.CurrentStrategy.ResetIO(true);
        }

        private IIOControlSettings m_IOControlSettings => (ServiceExtensions.Services[ServiceType.Settings] as ISettingsService)[SettingsType.IOControl] as IIOControlSettings;

        private WasteRemovalDetectionSettings m_WasteRemovalSettings => (ServiceExtensions.Services[ServiceType.Settings] as ISettingsService)[SettingsType.WasteRemovalDetection] as WasteRemovalDetectionSettings;

        #endregion

        #region Private Classes

        /// <summary>
        /// Tracks a single waste cycle. Length is meaningful only after FetchStop. Before that
        /// StopLines is -1.
        /// </summary>
        class WasteRewinderSignals
        {
            public bool Running { get; private set; }
            public long StartLines { get; private set; } = -1;
            public long StopLines { get; private set; } = -1;
            public long Offset { get; private set; }

            public long Length => StopLines - StartLines;

            public void FetchStart(long processedLines, long offset, nqSignalEntry[] queue)
            {
                StartLines = processedLines;
                StopLines = -1;
                Offset = offset;
                Running = true;
            }

            public void FetchStop(long processedLines)
            {
                StopLines = processedLines;
                Running = false;
            }
        }


        #endregion
    }
}
