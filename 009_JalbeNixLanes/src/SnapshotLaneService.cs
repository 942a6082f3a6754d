/*
 * Keeps a frozen copy of the web and inspection lanes, their enabled flags and a bit mask of
 * enabled lanes, and raises LanesUpdated each time the copy is refreshed. It registers itself on
 * construction, finds the lane service in Initialize and takes the first snapshot there.
 * TakeLaneSnapshot needs Initialize to have found the lane service first.
 */
using JalbeNix.ServiceRegistry;
using JalbeNix.ServiceRegistry.ServiceContracts;
using System;
using System.Linq;
using TubeContracts.Inspection;

namespace JalbeNix.Lanes
{
    public class SnapshotLaneService : IInitializableService, ISnapshotLaneService
    {
        private IWebLane[] m_SnapshotLanes;
        private ILane[] m_SnapshotInspectionLanes;

        private bool[] m_SnapshotLanesEnabled;
        private ILaneService m_LaneService;

        #region Events

        /// <summary>
        /// Starts with an empty handler, so it can be invoked without a null check.
        /// </summary>
        public event Action LanesUpdated = () => { };

        #endregion Events

        #region Constructor

        public SnapshotLaneService()
        {
            ServiceExtensions.Register(this);
        }

        #endregion Constructor

        public IWebLane[] SnapshotWebLanes => m_SnapshotLanes;
        public ILane[] SnapshotInspectionLanes => m_SnapshotInspectionLanes;
        public bool[] SnapshotLanesEnabled => m_SnapshotLanesEnabled;

        public void TakeLaneSnapshot()
        {
            // If the lane service returns null, the matching snapshot stays null, the enabled
            // flags become null and the mask becomes 0.
            m_SnapshotLanes = m_LaneService.GetWebLanes()?.GetSnapshot();
            m_SnapshotInspectionLanes = m_LaneService.GetInspectionLanes()?.GetSnapshot();
            // Flags are sorted by Index, so element i belongs to the i-th smallest Index. That
            // equals Index i only when indexes run 0, 1, 2 without gaps.
            m_SnapshotLanesEnabled = m_SnapshotLanes?.OrderBy(x => x.Index).Select(l => l.Enabled).ToArray();
            // The mask is rebuilt before the event fires, so handlers see matching values.
            UpdateEnabledLanesMask();
            LanesUpdated();
        }

        #region IInitializableService

        public ServiceType ServiceType => ServiceType.SnapshotLaneService;
        public bool Initialized => m_LaneService != null;
        public uint EnabledLanesMask { get; private set; }

        public void Initialize()
        {
            if (Initialized)
                return;
            m_LaneService = ServiceExtensions.Services[ServiceType.LaneService] as ILaneService;
            // A snapshot is taken only if the lookup found an ILaneService; otherwise Initialize
            // can run again later.
            if (Initialized)
                TakeLaneSnapshot();
        }

        private void UpdateEnabledLanesMask()
        {
            uint mask = 0x0;
            if (m_SnapshotLanesEnabled != null)
            {
                for (int i = 0; i < m_SnapshotLanesEnabled.Length; i++)
                    if (m_SnapshotLanesEnabled[i])
                        mask |= (uint)(1) << (i);
            }
            EnabledLanesMask = mask;
        }

        #endregion IInitializableService
    }
}
