using System;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    /// <summary>
    /// The lanes as they were when the current repeat was taken.
    /// </summary>
    public interface ISnapshotLaneService
    {
        ILane[] SnapshotInspectionLanes { get; }
        IWebLane[] SnapshotWebLanes { get; }
        bool[] SnapshotLanesEnabled { get; }
        uint EnabledLanesMask { get; }
        event Action LanesUpdated;
    }
}
