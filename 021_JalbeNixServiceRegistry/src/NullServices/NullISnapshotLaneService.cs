/*
 * Snapshot lane service with no lanes. It calls Register on itself when constructed and implements
 * the lane members explicitly, so they are reachable only through an ISnapshotLaneService
 * reference.
 */
using TubeContracts.Infrastructure;
using TubeContracts.Inspection;
using System;
using JalbeNix.ServiceRegistry.ServiceContracts;

namespace JalbeNix.ServiceRegistry.NullServices
{
    public class NullISnapshotLaneService : IService, ISnapshotLaneService
    {
        public NullISnapshotLaneService()
        {
            this.Register();
        }

        public ServiceType ServiceType => ServiceType.SnapshotLaneService;

        /// <summary>
        /// Array.Empty returns a shared zero-length array, so each read costs no allocation.
        /// </summary>
        ILane[] ISnapshotLaneService.SnapshotInspectionLanes => Array.Empty<ILane>();

        IWebLane[] ISnapshotLaneService.SnapshotWebLanes => Array.Empty<IWebLane>();

        bool[] ISnapshotLaneService.SnapshotLanesEnabled => Array.Empty<bool>();

        /// <summary>
        /// Zero sets no bits, so every lane reads as disabled.
        /// </summary>
        uint ISnapshotLaneService.EnabledLanesMask => 0;

        /// <summary>
        /// add and remove ignore the handler, so subscribers are never stored and never called.
        /// </summary>
        event Action ISnapshotLaneService.LanesUpdated
        {
            add { }
            remove { }
        }
    }
}
