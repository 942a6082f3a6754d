/*
 * Groups three watched directory queues under one root, for sealed, deleted and finished roll
 * tickets, and maps a roll state to the matching queue. The constructor creates the queues, routes
 * each one's file-watcher change event to the inherited handler and exposes only sealed and
 * finished as browsable. Subclasses extend the state mapping through the virtual GetQueue and may
 * replace the browsable list.
 */
using AuxiliaryFunctions.IO;
using TubeContracts.Enums;
using TubeSystem.Objects.Orders;
using NLog;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class RewinderRollTicketQueues : WatchingRollTicketQueues, IGetContainingQueue
    {
        #region queues

        public WatchingDirectoryQueue Sealed { get; private set; }

        public WatchingDirectoryQueue Deleted { get; private set; }

        public WatchingDirectoryQueue Finished { get; private set; }

        #endregion queues

        #region public properties

        public override WatchingDirectoryQueue[] BrowsableQueues { get; protected set; }

        public override bool EventsEnabled
        {
            get
            {
                // Reading reports only the sealed queue's flag and relies on the setter keeping
                // all three queues in step.
                return Sealed.EventsEnabled;
            }
            set
            {
                Sealed.EventsEnabled = value;
                Deleted.EventsEnabled = value;
                Finished.EventsEnabled = value;
            }
        }

        #endregion public properties

        /// <summary>
        /// The root goes to each queue, while only the name is passed to the base constructor.
        /// </summary>
        public RewinderRollTicketQueues(string root, string name) : base(name)
        {
            this.Sealed = new WatchingDirectoryQueue(root, Directories.PathTicketQueueSealed, RollState.Sealed, false);
            this.Deleted = new WatchingDirectoryQueue(root, Directories.PathTicketQueueDeleted, RollState.Deleted, false);
            this.Finished = new WatchingDirectoryQueue(root, Directories.PathTicketQueueFinished, RollState.Finished, false);

            SubscribeFileWatcherEvents();

            this.BrowsableQueues = new WatchingDirectoryQueue[] { this.Sealed, this.Finished };
        }

        /// <summary>
        /// Any state other than the three handled here, None included, returns null, so callers
        /// must check the result.
        /// </summary>
        public virtual WatchingDirectoryQueue GetQueue(RollState state)
        {
            switch (state)
            {
                case RollState.Sealed:
                    return this.Sealed;

                case RollState.Deleted:
                    return this.Deleted;

                case RollState.Finished:
                    return this.Finished;

                case RollState.None:
                case RollState.InProduction:
                case RollState.Pending:
                case RollState.Archived:
                case RollState.BackedUp:
                default:
                    break;
            }
            return null;
        }

        private void SubscribeFileWatcherEvents()
        {
            this.Sealed.FileWatcherChanged += OnFileWatcherChanged;
            this.Deleted.FileWatcherChanged += OnFileWatcherChanged;
            this.Finished.FileWatcherChanged += OnFileWatcherChanged;
        }

    }
}
