using System;
using System.ComponentModel;
using TubeContracts.Inspection;
using TubeContracts.Infrastructure;

namespace JalbeNix.ServiceRegistry
{

    /// <summary>
    /// Rewinder synchronized with the inspection repeat count.
    /// </summary>
    public interface IQLinkRewinder : IService, INotifyPropertyChanged
    {
        event Action<IRepeatConfig, bool> RollLoaded;

        IQLinkRewinderSyncInfo SyncInfo { get; }

        /// <summary>
        /// Only when synced is SyncInfo meaningful.
        /// </summary>
        bool IsSynced();

        /// <summary>
        /// The rewinder leaves its roll (the program closes).
        /// </summary>
        void UnloadRoll();

        /// <summary>Tells the rewinder side what happens (e.g. the program ends).</summary>
        void NotifyUpdate(TubeSystem.Objects.NotifyAction action);
    }

    /// <summary>
    /// Maps the rewinder position to a repeat index of this system.
    /// </summary>
    public interface IQLinkRewinderSyncInfo
    {
        double RepeatOffset { get; }

        int SyncPosition { get; }

        int TubeScanRepeatIndex { get; }
    }
}
