using System.Linq;
using JalbeNix.ServiceRegistry;
using TubeContracts.Configuration;
using TubeContracts.Enums;

namespace Brilato.Core
{
    /// <summary>
    /// The auto waste of the repeat inspection: per lane (or, in the web modes, for the whole web)
    /// it follows the defects the inspection reports repeat by repeat. A lane defective in
    /// ActivationCount repeats in a row starts waste: Start | Waste | InformationSent (the waste
    /// information goes out; the fast modes skip inspection until the waste is in). The next
    /// inspected repeat with the defect brings the waste in (WasteIn); the first one without
    /// ends it (Stop | WasteOut). While in waste the lane is released (IsRelease); a defective
    /// repeat in waste is wasted externally (IsExternal). The web state carries IsWebWaste.
    /// </summary>
    public class WasteOperationControl
    {
        private const int MaxLanes = 32;

        private const WasteState InWaste = WasteState.Waste | WasteState.IsRelease;

        private readonly WasteState[] m_LaneStates = new WasteState[MaxLanes];
        private readonly int[] m_DefectiveRepeats = new int[MaxLanes];
        private int m_WebDefectiveRepeats;

        /// <summary>The state of the whole web (web modes).</summary>
        public WasteState WebWasteState { get; private set; }

        /// <summary>Waste (with InformationSent/WasteIn) while every lane of the repeat is in waste.</summary>
        public WasteState AllLanesWasteState { get; private set; }

        /// <summary>The lanes in waste, one bit a lane (all lanes while the web is in waste).</summary>
        public uint WasteMask { get; private set; }

        public void Reset()
        {
            System.Array.Clear(m_LaneStates, 0, m_LaneStates.Length);
            System.Array.Clear(m_DefectiveRepeats, 0, m_DefectiveRepeats.Length);
            m_WebDefectiveRepeats = 0;
            WebWasteState = AllLanesWasteState = WasteState.None;
            WasteMask = 0;
        }

        /// <summary>
        /// One inspected repeat. Returns what happened: WebWasteState when the web waste started,
        /// WasteOut when a waste ended, with AllLanesWasteState when it was the waste of all lanes.
        /// </summary>
        public WasteState ProcessStates(RecurringDefectsInfo defectsInfo, ILane[] lanes)
        {
            var settings = ServiceExtensions.Settings[SettingsType.AutoWaste] as IAutoWasteSettings;
            var activationCount = settings?.ActivationCount ?? 1;
            var events = WasteState.None;
            var allLanesBefore = AllLanesWasteState;

            if (settings != null && settings.AutoWasteMode.IsWebMode())
            {
                WebWasteState = Step(WebWasteState, ref m_WebDefectiveRepeats, defectsInfo.RepeatHasDefect, activationCount, ref events);
                if (WebWasteState != WasteState.None)
                    WebWasteState |= WasteState.IsWebWaste;
                if ((WebWasteState & WasteState.Start) != 0)
                    events |= WasteState.WebWasteState;
                WasteMask = (WebWasteState & WasteState.Waste) != 0 ? uint.MaxValue : 0;
                AllLanesWasteState = WebWasteState & (WasteState.Waste | WasteState.InformationSent | WasteState.WasteIn);
            }
            else
            {
                WasteMask = 0;
                foreach (var lane in lanes)
                {
                    var defective = defectsInfo.RepeatHasDefect && ((uint)defectsInfo.DefectiveLanes & (1u << lane.Index)) != 0;
                    m_LaneStates[lane.Index] = Step(m_LaneStates[lane.Index], ref m_DefectiveRepeats[lane.Index], defective, activationCount, ref events);
                    if ((m_LaneStates[lane.Index] & WasteState.Waste) != 0)
                        WasteMask |= 1u << lane.Index;
                }
                AllLanesWasteState = lanes.Length > 0 && lanes.All(l => (m_LaneStates[l.Index] & WasteState.Waste) != 0)
                    ? lanes.Select(l => m_LaneStates[l.Index] & (WasteState.Waste | WasteState.InformationSent | WasteState.WasteIn)).Aggregate((a, b) => a & b)
                    : WasteState.None;
            }

            if ((events & WasteState.WasteOut) != 0 && (allLanesBefore & WasteState.Waste) != 0)
                events |= WasteState.AllLanesWasteState;
            return events;
        }

        /// <summary>
        /// A repeat whose inspection was skipped (fast mode): the wastes go on as they are.
        /// </summary>
        public void SkippedRepeat()
        {
            for (int i = 0; i < MaxLanes; i++)
                if (m_LaneStates[i] != WasteState.None)
                    m_LaneStates[i] |= WasteState.SkippedInspection;
            if (WebWasteState != WasteState.None)
                WebWasteState |= WasteState.SkippedInspection;
        }

        /// <summary>
        /// A repeat that was not inspected: the wastes go on (no defect run is counted) and the
        /// state of the web (web modes) or of all lanes is returned.
        /// </summary>
        public WasteState ProcessNotInspected(RecurringDefectsInfo defectsInfo)
        {
            SkippedRepeat();
            System.Array.Clear(m_DefectiveRepeats, 0, m_DefectiveRepeats.Length);
            m_WebDefectiveRepeats = 0;
            return WebWasteState != WasteState.None ? WebWasteState : AllLanesWasteState;
        }

        /// <summary>The states of the lanes, indexed by the lanes' Index.</summary>
        public WasteState[] GetWasteStateSnapshot(ILane[] lanes)
        {
            var states = new WasteState[lanes.Length == 0 ? 0 : lanes.Max(l => l.Index) + 1];
            foreach (var lane in lanes)
                states[lane.Index] = m_LaneStates[lane.Index];
            return states;
        }

        /// <summary>The next state of a lane (or the web) after an inspected repeat.</summary>
        private static WasteState Step(WasteState state, ref int defectiveRepeats, bool defective, int activationCount, ref WasteState events)
        {
            defectiveRepeats = defective ? defectiveRepeats + 1 : 0;
            var defect = defective ? WasteState.DefectDetected | WasteState.IsExternal : WasteState.None;

            if ((state & WasteState.Waste) == 0)
            {
                if (defective && defectiveRepeats >= activationCount)
                    return WasteState.Start | WasteState.InformationSent | InWaste | defect;
                return defect & WasteState.DefectDetected;
            }
            if (defective)
                return WasteState.InformationSent | WasteState.WasteIn | InWaste | defect;

            events |= WasteState.WasteOut;
            return WasteState.Stop | WasteState.WasteOut;
        }
    }
}
