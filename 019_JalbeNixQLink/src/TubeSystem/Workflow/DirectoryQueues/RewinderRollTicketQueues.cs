/*
 * Manages three watched directory queues under one root, for sealed, deleted and finished roll
 * tickets, each tagged with its roll state. File-watcher events from all three go to the base
 * class handler OnFileWatcherChanged. Only the sealed and finished queues are exposed as
 * browsable. EventsEnabled is switched on all three together, and GetQueue maps a roll state to
 * its queue.
 */
using JalbeNix.QLink.Extensions.UI;
using TubeContracts.QLink;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class RewinderRollTicketQueues : WatchingRollTicketQueues, IGetContainingQueue
    {
        public WatchingDirectoryQueue Sealed { get; private set; }
        public WatchingDirectoryQueue Deleted { get; private set; }
        public WatchingDirectoryQueue Finished { get; private set; }
        public override WatchingDirectoryQueue[] BrowsableQueues { get; protected set; }

        public override bool EventsEnabled 
        {
            // The getter reports only the sealed queue, relying on the setter to keep all three
            // the same.
            get => Sealed.EventsEnabled;
            set
            {
                Sealed.EventsEnabled = value;
                Deleted.EventsEnabled = value;
                Finished.EventsEnabled = value;
            }
        }

        public RewinderRollTicketQueues(string root, string name) : base(name)
        {
            Sealed = new WatchingDirectoryQueue(root, AuxiliaryFunctions.IO.Directories.PathTicketQueueSealed, RollState.Sealed);
            Deleted = new WatchingDirectoryQueue(root, AuxiliaryFunctions.IO.Directories.PathTicketQueueDeleted, RollState.Deleted);
            Finished = new WatchingDirectoryQueue(root, AuxiliaryFunctions.IO.Directories.PathTicketQueueFinished, RollState.Finished);

            // Subscription needs all three queues, so it must come after they are created.
            SubscribeFileWatcherEvents();

            // The deleted queue is watched but left out of the browsable list.
            BrowsableQueues = new WatchingDirectoryQueue[] { Sealed, Finished };
        }

        public virtual WatchingDirectoryQueue GetQueue(RollState state)
        {
            switch (state)
            {
                case RollState.Sealed:
                    return Sealed;

                case RollState.Deleted:
                    return Deleted;

                case RollState.Finished:
                    return Finished;

                // Any other state has no queue here, so callers must handle null.
                default:
                    return null;
            }
        }

        private void SubscribeFileWatcherEvents()
        {
            Sealed.FileWatcherChanged += OnFileWatcherChanged;
            Deleted.FileWatcherChanged += OnFileWatcherChanged;
            Finished.FileWatcherChanged += OnFileWatcherChanged;
        }
    }
}
