/*
 * Holds the inspection on/off state, the running repeat-length average and the most recently
 * inspected repeat, and relays inspection events to subscribers. Activation requests from
 * InspectionEnabled, ActivateInspection and DeactivateInspection are handed to TubeScanMain. The
 * stored flag changes only through InspectionEnabledState, which also raises InspectionChanged.
 * FireRepeatRegistered compares each new repeat with the one FireRepeatInspected stored last, and
 * uses that comparison to reset or extend the average that RepeatLines reports. Initialize seeds
 * that average from the corrected camera repeat height.
 */
using AuxiliaryFunctions;
using Barcode;
using Native;
using JalbeNix.ServiceRegistry;
using System;
using System.Windows.Threading;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using TubeContracts.Inspection.RollCounter;
using TubeResources;
using TubeScan;
using TubeSystem.UoW;
using TubeUtilities;
using TubeUtilities.TextErrorLocationWriter;
using static JalbeNix.ServiceRegistry.ServiceExtensions;

namespace JalbeNix.TubeScan
{
    // Represents a registered repeat of live image with lines referring to live image
    // in native memory
    class SnapshotRegisteredRepeat : RegisteredRepeat
    {
        public override Int64 LastLine => this.Line + this.Snapshot.RowsInUse;
        public override Int64 TopLine => this.Snapshot.TopLine;
        public override Int32 Length => this.Snapshot.RowsInUse;
        public ExclusiveNativeSnapshootBuffer Snapshot;
    }
    class InspectionService : IInspectionService, IInitializableService, IClearable
    {
        public ServiceType ServiceType => ServiceType.Inspection;

        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check even
        /// when nobody has subscribed.
        /// </summary>
        public event Action<RegisteredRepeat> RepeatRegistered = (e) => { };
        public event Action<RegisteredRepeat, InspectionResult> RepeatInspected = (e, g) => { };
        public event Action<Boolean> InspectionChanged = (e) => { };
        public event Action ReferenceImageRequested = () => { };
        public event Action<AutoMatrixState> AutoMatrixChanged = (e) => { };

        public RegisteredRepeat PreviouslyRegisteredRepeat { get; private set; } = null;
        public InspectionResult PreviouslyInspectionResult { get; private set; } = null;
        /// <summary>
        /// Reads the counters under the same lock that SetProcessedRepeatCounters writes under.
        /// </summary>
        public InspectedRepeatInfo LastInspectedRepeat { get { lock (this.m_lock) { return this.m_counters; } } }

        private readonly AverageBuilder m_RepeatLengthAverager = new AverageBuilder(5);
        private InspectedRepeatInfo m_counters;
        private Boolean m_inspectionEnabled;
        Dispatcher m_Sync;

        IRollSettings m_RollSettings = null;
        IImageAcquisitionSettings m_ImageAcquisitionSettings = null;
        private object m_lock = new object();
        public InspectionService()
        {
            this.Register();
            // Captures the dispatcher of the constructing thread; FireAutoMatrixChange raises its
            // event on that thread.
            this.m_Sync = Dispatcher.CurrentDispatcher;
        }
        public Double RepeatLines => this.m_RepeatLengthAverager.Current;
        public void FireAutoMatrixChange(AutoMatrixState newState)
        {
            // Invoke is synchronous, so the caller blocks until every AutoMatrixChanged handler
            // has run on the dispatcher thread.
            this.m_Sync.Invoke(new Action(() => { this.AutoMatrixChanged(newState); }));
        }

        public Boolean InspectionEnabled
        {
            get => m_inspectionEnabled; set
            {
                // The setter never writes m_inspectionEnabled itself. It only forwards the
                // request, and the stored value changes when InspectionEnabledState is set.
                if (value != m_inspectionEnabled)
                {
                    if (value)
                    {
                        // User request to activate inspection
                        TubeScanMain.Instance.ActivateInspection(false);
                    }
                    else
                    {
                        // User request to deactivate inspection
                        TubeScanMain.Instance.DeactivateInspection(false);
                    }
                }
            }
        }

        public void ActivateInspection(Boolean keepWindowState = false)
        {
            if (!this.m_inspectionEnabled)
                TubeScanMain.Instance.ActivateInspection(keepWindowState);
        }

        public void DeactivateInspection()
        {
            if (this.m_inspectionEnabled)
                TubeScanMain.Instance.DeactivateInspection(false);
        }

        /// <summary>
        /// Write-only. It is the one place the enabled flag changes, and it raises
        /// InspectionChanged only on a real change, so writing the current value again stays
        /// silent.
        /// </summary>
        public Boolean InspectionEnabledState
        {
            set
            {
                if (value != this.m_inspectionEnabled)
                {
                    this.m_inspectionEnabled = value;
                    this.InspectionChanged(value);
                }
            }
        }

        /// <summary>
        /// With no previous repeat, the next FireRepeatRegistered reseeds the average from that
        /// repeat's length instead of adding a distance.
        /// </summary>
        public void Clear()
        {
            this.PreviouslyInspectionResult = null;
            this.PreviouslyRegisteredRepeat = null;
        }

        public void FireReferenceImageRequested()
        {
            this.ReferenceImageRequested();
        }

        public void FireRepeatRegistered(RegisteredRepeat repeat)
        {
            var prev = this.PreviouslyRegisteredRepeat;
            // A first repeat, or a change in repeat length, restarts the average at the new
            // length.
            if (prev == null || prev.Length != repeat.Length)
            {
                this.m_RepeatLengthAverager.Current = repeat.Length;
            }
            else if (repeat.IsProcessible && prev.IsProcessible && !repeat.RegistrationInfo.MayBeWrong &&
                !prev.RegistrationInfo.MayBeWrong && repeat.Repeat == prev.Repeat + 1)
            {
                var d = repeat.Line - prev.Line;
                if (d < 2 * repeat.Length)
                {
                    this.m_RepeatLengthAverager.Add(d);
                }
            }
            // The event fires after the average update, so handlers that read RepeatLines see the
            // new value.
            this.RepeatRegistered(repeat);
        }
        public void FireRepeatInspected(RegisteredRepeat repeat, InspectionResult result)
        {
            // Handlers run before the fields are updated, so during RepeatInspected the
            // Previously* properties still hold the earlier repeat and result.
            this.RepeatInspected(repeat, result);
            this.PreviouslyRegisteredRepeat = repeat;
            this.PreviouslyInspectionResult = result;
        }

        internal void SetProcessedRepeatCounters(int repeat, long cameraLine)
        {
            lock (this.m_lock)
            {
                this.m_counters.RepeatIndex = repeat;
                this.m_counters.CameraLine = cameraLine;
            }
        }

        public Boolean ResetCurrentRoll(Boolean isStateChangeRequested = false, Boolean askForConfirmation = false)
        {
            return TubeScanMain.Instance.RepeatCountResetEventHandler(isStateChangeRequested, askForConfirmation);
        }

        public bool Initialized => m_RollSettings != null && m_ImageAcquisitionSettings != null;
        public void Initialize()
        {
            if (Initialized)
            {
                return;
            }

            // `as` yields null when the stored settings have another type. Initialized then stays
            // false, and a later Initialize call tries again.
            this.m_RollSettings = Settings[SettingsType.RollLogic] as IRollSettings;
            this.m_ImageAcquisitionSettings = Settings[SettingsType.ImageAcquisition] as IImageAcquisitionSettings;

            if (Initialized)
            {
                // Seeds the average with the configured corrected repeat height until measured
                // distances arrive.
                this.m_RepeatLengthAverager.Current = this.m_ImageAcquisitionSettings.CameraRepeatHeightCorrected_lines;
            }
        }
    }
}
