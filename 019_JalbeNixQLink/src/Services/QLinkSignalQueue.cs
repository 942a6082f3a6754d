/*
 * Builds a roll's rewinder signals from its defect data. PopulateQueue clears the list and adds
 * signals for defects, automatic waste ranges, user waste zones and inspection gaps. It then hands
 * the signals that lie ahead of the current position to the shared signal queue. Signals are keyed
 * by whole repeat, and EnqueueWorkflowSignal merges any that land on the same repeat. The signal
 * queue and the settings are looked up from the service registry when an instance is created, so
 * they must already be registered.
 */
using JalbeNix.QLink.UI;
using JalbeNix.Signaling.Interface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TubeContracts;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;
using TubeContracts.Inspection.Signals;
using TubeContracts.Infrastructure;
using TubeSystem.Objects;
using JalbeNix.ServiceRegistry;

namespace JalbeNix.QLink.Services
{
    internal class QLinkSignalQueue : IEnumerable<IQLinkSignal>
    {
        /// <summary>
        /// Keyed by repeat index. Enumeration and forwarding therefore run in ascending repeat
        /// order, and each repeat holds at most one merged signal.
        /// </summary>
        private SortedList<int, IQLinkSignal> m_Signals;
        private ISignalQueue m_SignalQueue = ServiceExtensions.Services[ServiceType.SignalQueue] as ISignalQueue;
        private IQLinkRewinderSettings m_RewinderSettings = ServiceExtensions.Settings[SettingsType.QLinkRewindSettings] as IQLinkRewinderSettings;
        private IRollSettings m_RollSettings = ServiceExtensions.Settings[SettingsType.RollSettings] as IRollSettings;
        private IRollMapSettings m_RollMapSettings = ServiceExtensions.Settings[SettingsType.RollMapSettings] as IRollMapSettings;

        public QLinkSignalQueue(int capacity)
        {
            m_Signals = new SortedList<int, IQLinkSignal>(capacity);
        }

        public int Count
        {
            get { return m_Signals.Count; }
        }

        public void PopulateQueue(RewinderDefectsData defectsData, int activeLanes)
        {
            // Signals left from an earlier sync would otherwise be merged into the new ones at
            // matching repeats.
            Clear();

            for (int i = 0; i < activeLanes; i++)
            {
                // Lanes the user switched off get no defect or auto-waste signals. User waste and
                // inspection-gap signals are still computed after this loop.
                if (!defectsData.Workflow.UserLaneState[i].HasFlag(LaneState.Off))
                {
                    // Accepted defects are dropped here. Feature defects on the next line are
                    // passed without that filter.
                    var defectsForLane = defectsData.Defects.GetAllDefectsFromLane(i).Where(p => !p.Accepted);
                    CalculateLaneDefectsSignals(defectsForLane, defectsData, i);
                    CalculateLaneDefectsSignals(defectsData.GetAllFeatureDefectsFromLane(i), defectsData, i);

                    if (m_RewinderSettings.CreateAutoWasteSignals)
                        CalculateAutoWasteSignals(defectsData, i);
                }
            }

            // The order of these calculations does not affect the final list, because signals at
            // the same repeat are combined with OR.
            CalculateUserWasteSignals(defectsData);
            CalculateInspectionOffSignals(defectsData);

            int imagesPerLane = m_RollSettings.ImagesPerLane;
            for (int i = 0, ie = m_Signals.Count; i < ie; i++)
            {
                IQLinkSignal qlinkSignal = m_Signals.Values[i];

                // Only repeats strictly ahead are sent to the output. With Position 120, a signal
                // at 120 stays in this list but is not forwarded.
                if (defectsData.Position < qlinkSignal.Repeat)
                {
                    ISignal sig = m_SignalQueue.CreateSignal(qlinkSignal.Repeat, imagesPerLane, qlinkSignal.SignalType);
                    sig.LaneMask = (LaneType)qlinkSignal.LaneMask;
                    m_SignalQueue.Add(sig);
                }
            }

            LogSignals();
        }

        public void LogSignals()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"QLink signal queue: {m_Signals.Count} Signals in queue");
            foreach (var sig in m_Signals.Values)
                sb.AppendLine($"\t{sig}");

            log.Info(sb.ToString());
        }

        /// <summary>
        /// For each inspection-off gap, the off point is clamped to at least 0 and the on point to
        /// at most Maximum. A StopAndWaste signal goes at off and a ResumeInspection signal at on,
        /// unless that point lies inside a user waste zone that is not ignored. For example, off -5
        /// and on 900 with Maximum 800 give signals at 0 and 800.
        /// </summary>
        private void CalculateInspectionOffSignals(RewinderDefectsData defectsData)
        {
            if (!m_RewinderSettings.StopForNotInspected)
                return;

            int count = 0;
            foreach (OffOn offOn in defectsData.Bookmarks.InspectionOffOnCollection)
            {
                double off = offOn.Off < 0 ? 0: offOn.Off;
                double on = offOn.On > defectsData.Maximum ? defectsData.Maximum : offOn.On;

                bool offCovered = defectsData.Workflow.UserWasteZoneCollection.Any(p => off >= p.Start && off <= p.Stop && !p.Ignore(defectsData.Workflow.UserLaneState));
                bool onCovered = defectsData.Workflow.UserWasteZoneCollection.Any(p => on >= p.Start && on <= p.Stop && !p.Ignore(defectsData.Workflow.UserLaneState));

                if (!offCovered)
                {
                    EnqueueWorkflowSignal(off, SignalTypes.StopAndWaste);
                    log.Info("Created inspection off signal at {0}.", (int)off);
                    count++;
                }

                if (!onCovered)
                {
                    EnqueueWorkflowSignal(on, SignalTypes.ResumeInspection);
                    log.Info("Created inspection on signal at {0}.", (int)on);
                    count++;
                }
            }

            log.Info("Created {0} inspection zone signals", count);
        }

        /// <summary>
        /// SteadyWasteSignal chooses between one signal per repeat across a zone and a single
        /// start/end pair per zone.
        /// </summary>
        private void CalculateUserWasteSignals(RewinderDefectsData defectsData)
        {
            if (m_RewinderSettings.SteadyWasteSignal)
            {
                CreateSteadyWasteSignals(defectsData);
            }
            else
            {
                CreateStartEndWasteSignals(defectsData);
            }
        }

        /// <summary>
        /// Emits StopAndWaste on every whole repeat from Start up to, but not including, Stop. A
        /// zone from 10.7 to 14.2 yields repeats 10, 11, 12 and 13, so the stop repeat itself gets
        /// nothing here.
        /// </summary>
        private void CreateSteadyWasteSignals(RewinderDefectsData defectsData)
        {
            int count = 0;
            foreach (UserWasteZone userWasteZone in defectsData.Workflow.UserWasteZoneCollection)
            {
                if (userWasteZone.Ignore(defectsData.Workflow.UserLaneState))
                    continue;

                int stop = (int)userWasteZone.Stop;
                for (int i = (int)userWasteZone.Start; i < stop; i++)
                {
                    EnqueueWorkflowSignal(i, SignalTypes.StopAndWaste, (LaneType)userWasteZone.LaneMask);
                    count++;
                }

                log.Info("Created steady user waste zone from {0} to {1}.", (int)userWasteZone.Start, stop);
            }

            log.Info("Created {0} user waste zone signals.", count);
        }

        /// <summary>
        /// Puts StopAndWaste at a zone's start and ResumeInspection at its stop. Either edge is
        /// dropped if it falls inside another active zone, so overlapping zones act as their union:
        /// zones 10–20 and 15–30 yield a start at 10 and a stop at 30. With StopForNotInspected
        /// set, an edge is also dropped if it lies strictly inside an inspection-off gap.
        /// </summary>
        private void CreateStartEndWasteSignals(RewinderDefectsData defectsData)
        {
            int count = 0;
            bool stopForNotInspected = m_RewinderSettings.StopForNotInspected;
            foreach (UserWasteZone userWasteZone in defectsData.Workflow.UserWasteZoneCollection)
            {
                if (userWasteZone.Ignore(defectsData.Workflow.UserLaneState))
                    continue;

                var mask = userWasteZone.LaneMask;

                // The final condition excludes the zone being checked, which always contains its
                // own start.
                bool startCovered = defectsData.Workflow.UserWasteZoneCollection.Any(p => userWasteZone.Start >= p.Start && userWasteZone.Start <= p.Stop && !p.Ignore(defectsData.Workflow.UserLaneState) && !(userWasteZone == p));
                if (!startCovered)
                {
                    bool startNotInspected = stopForNotInspected && defectsData.Bookmarks.InspectionOffOnCollection.Any(inspection => userWasteZone.Start > inspection.Off && userWasteZone.Start < inspection.On);
                    if (!startNotInspected)
                    {
                        EnqueueWorkflowSignal(userWasteZone.Start, SignalTypes.StopAndWaste, (LaneType)mask);
                        log.Info("Created user waste zone start signal at {0}.", (int)userWasteZone.Start);
                        count++;
                    }
                }

                bool stopCovered = defectsData.Workflow.UserWasteZoneCollection.Any(p => userWasteZone.Stop >= p.Start && userWasteZone.Stop <= p.Stop && !p.Ignore(defectsData.Workflow.UserLaneState) && !(userWasteZone == p));
                if (!stopCovered)
                {
                    bool stopNotInspected = stopForNotInspected && defectsData.Bookmarks.InspectionOffOnCollection.Any(inspection => userWasteZone.Stop > inspection.Off && userWasteZone.Stop < inspection.On);
                    if (!stopNotInspected)
                    {
                        EnqueueWorkflowSignal(userWasteZone.Stop, SignalTypes.ResumeInspection, (LaneType)mask);
                        log.Info("Created user waste zone stop signal at {0}.", (int)userWasteZone.Stop);
                        count++;
                    }
                }
            }

            log.Info("Created {0} user waste zone signals.", count);
        }

         /// <summary>
         /// For each auto-waste range of the lane, skips ranges entirely outside 0..Maximum, ranges
         /// the lane's defects mark as accepted, and ranges that user waste fully covers. The
         /// exposed range only decides whether a range is skipped; the signals use the range's full
         /// bounds.
         /// </summary>
         private void CalculateAutoWasteSignals(RewinderDefectsData defectsData, int lane)
        {
            bool replaceSteadyWasteRange = m_RewinderSettings.SteadyWasteSignal;
            var defects = defectsData.Defects.GetAllDefectsFromLane(lane);
            var userWasteData = defectsData.Workflow.UserWasteZoneCollection.ToArray();
            var laneWaste = defectsData.LaneWaste[lane].ToArray();

            int count = 0;
            foreach (WasteStartStop autoWaste in laneWaste)
            {
                if (autoWaste.Start >= defectsData.Maximum || autoWaste.Stop <= 0)
                    continue;

                if (autoWaste.IsAccepted(defects))
                    continue;

                // Stop is clamped on the range object itself, so the clamped value remains in
                // defectsData.LaneWaste afterwards.
                autoWaste.Stop = autoWaste.Stop > defectsData.Maximum ? defectsData.Maximum : autoWaste.Stop;

                (double exposedStart, double exposedStop) = autoWaste.GetExposedRange(userWasteData, lane);
                if (exposedStop - exposedStart <= 0)
                    continue;

                int startAsInt = (int)(autoWaste.Start >= 0? autoWaste.Start : 0);
                int stopAsInt = (int)autoWaste.Stop;

                if (replaceSteadyWasteRange)
                {
                    // The bounds are inclusive: a range from 3.2 to 6.9 gives AutoWasteSignal at
                    // 3, 4, 5 and 6.
                    for (int i = startAsInt; i <= stopAsInt; i++)
                    {
                        EnqueueWorkflowSignal(i, SignalTypes.AutoWasteSignal, LaneType.Get(lane));
                        count++;
                        log.Info("Created signal for auto waste zone from {0} to {1} in lane {2}.", startAsInt, stopAsInt, lane);
                    }
                }
                else
                {
                    // A range spanning one repeat or less gets only the resume signal. From 5.0 to
                    // 6.4 gives just ResumeInspection at 6, while 5 to 8 gives StopAndWaste at 5
                    // and ResumeInspection at 8.
                    if(stopAsInt - startAsInt > 1)
                    {
                        EnqueueWorkflowSignal(startAsInt, SignalTypes.StopAndWaste, LaneType.Get(lane));
                        count++;
                    }
                    EnqueueWorkflowSignal(stopAsInt, SignalTypes.ResumeInspection, LaneType.Get(lane));
                    count++;
                    log.Info("Created signals for auto waste zone start at {0} and stop at {1} in lane {2}.", startAsInt, stopAsInt, lane);
                }
            }

            log.Info("Created {0} auto waste signals.", count);
        }

        /// <summary>
        /// Skips defects inside an auto-waste range of this lane, or inside a user zone that covers
        /// this lane or is a whole-web zone; both bounds are inclusive. Each remaining defect type
        /// flag maps to a signal flag, and only a severe defect adds StopAndWaste. A defect with
        /// none of these flags is still enqueued, with type None.
        /// </summary>
        private void CalculateLaneDefectsSignals(IEnumerable<LaneError> errors, RewinderDefectsData defectsData, int lane)
        {
            int count = 0;
            foreach (LaneError error in errors)
            {
                bool inUserWasteZone = defectsData.Workflow.UserWasteZoneCollection.Any(item => item.Start <= error.DefectPosition && item.Stop >= error.DefectPosition && (item.LaneStart <= lane && item.LaneStop >= lane || item.IsWebZone));
                bool inAutoWasteZone = defectsData.LaneWaste[lane].Any(item => item.Start <= error.DefectPosition && item.Stop >= error.DefectPosition);

                if (inUserWasteZone || inAutoWasteZone)
                    continue;

                var signalType = SignalTypes.None;
                if (error.DefectType.HasFlag(InspectionDefectType.SevereDefect))
                    signalType |= SignalTypes.StopAndWaste | SignalTypes.SevereFlagged;

                if (error.DefectType.HasFlag(InspectionDefectType.Hole))
                    signalType |= SignalTypes.HoleFlagged;

                if (error.DefectType.HasFlag(InspectionDefectType.Object))
                    signalType |= SignalTypes.ObjectFlagged;

                if (error.DefectType.HasFlag(InspectionDefectType.Dirt))
                    signalType |= SignalTypes.DirtFlagged;

                if (error.DefectType.HasFlag(InspectionDefectType.Lamination))
                    signalType |= SignalTypes.LaminationFlagged;

                // Uses the defect's own lane mask, not a mask built from the lane index.
                EnqueueWorkflowSignal(error.DefectPosition, signalType, error.LaneMask);
                count++;
                log.Trace("Created single defect signal for repeat {0} in lane {1} of type {2}.", (int)error.DefectPosition, error.Lane, error.DefectType);
            }

            log.Info("Created {0} single defect signals.", count);
        }

        /// <summary>
        /// The repeat is truncated toward zero, so 12.9 becomes 12. If a signal already exists at
        /// that repeat, a new one replaces it carrying the OR of both types and masks. For example,
        /// StopAndWaste on mask 1 plus HoleFlagged on mask 2 gives both types on mask 3. The old
        /// signal's Set and Skipped flags are not carried over.
        /// </summary>
        public void EnqueueWorkflowSignal(double repeatIndex, SignalTypes signalType, LaneType laneMask)
        {
            QLinkSignal signal = new QLinkSignal((int)repeatIndex, (uint)laneMask, signalType);
            if (m_Signals.ContainsKey(signal.Repeat))
            {
                IQLinkSignal linkSignal = m_Signals[signal.Repeat];
                signalType |= linkSignal.SignalType;
                signal.SignalType = signalType;
                signal.LaneMask |= linkSignal.LaneMask;
                // Removal is needed first because SortedList.Add throws on an existing key.
                m_Signals.Remove(signal.Repeat);
            }
            m_Signals.Add(signal.Repeat, signal);
        }

        /// <summary>
        /// Without a mask, the signal covers both lanes.
        /// </summary>
        public void EnqueueWorkflowSignal(double repeatIndex, SignalTypes signalType)
        {
            EnqueueWorkflowSignal(repeatIndex, signalType, LaneType.Both);
        }
        

        public void Clear() => m_Signals.Clear();

        public IEnumerator<IQLinkSignal> GetEnumerator()
        {
            return m_Signals.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_Signals.Values.GetEnumerator();
        }

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    }
}
