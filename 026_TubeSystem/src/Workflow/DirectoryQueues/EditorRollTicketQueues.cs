/*
 * Extends the rewinder queue set with three more watched directory queues under the same root:
 * pending, skipped and in-production roll tickets. The base constructor creates and subscribes the
 * sealed, deleted and finished queues first. This constructor then adds its own three, replaces
 * the browsable list and routes their file-watcher events to the same inherited handler. State
 * lookups try the base mapping first and fall back to the editor's queues, and enabling events
 * fans out to all six queues.
 */
using AuxiliaryFunctions.IO;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using TubeContracts.Enums;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class EditorRollTicketQueues : RewinderRollTicketQueues
    {
        public WatchingDirectoryQueue Production { get; private set; }

        public WatchingDirectoryQueue Pending { get; private set; }

        public WatchingDirectoryQueue Skipped { get; private set; }

        public override bool EventsEnabled
        {
            set
            {
                // The base setter covers sealed, deleted and finished, and the next three lines
                // cover the queues added here. Only the setter is overridden, so reading the
                // property still goes through the base getter, which reports the sealed queue's
                // flag.
                base.EventsEnabled = value;
                this.Pending.EventsEnabled = value;
                this.Skipped.EventsEnabled = value;
                this.Production.EventsEnabled = value;
            }
        }

        public EditorRollTicketQueues(string root, string name) : base(root, name)
        {
            this.Pending = new WatchingDirectoryQueue(root, Directories.PathTicketQueuePending, RollState.Pending, false);
            this.Skipped = new WatchingDirectoryQueue(root, Directories.PathTicketQueueSkipped, RollState.Skipped, false);
            this.Production = new WatchingDirectoryQueue(root, Directories.PathTicketQueueProduction, RollState.InProduction, false);

            // Replaces the base list of sealed and finished. Pending comes before skipped here,
            // which is the order RollTicketSources checks them in when it looks for the first
            // available roll.
            this.BrowsableQueues = new WatchingDirectoryQueue[] { this.Pending, this.Skipped, this.Deleted, this.Sealed, this.Finished };

            SubscribeFileWatcherEvents();
        }


        public override WatchingDirectoryQueue GetQueue(RollState state)
        {
            // Sealed, deleted and finished resolve in the base. A null there means the state
            // belongs to this class or to no queue; for example, Archived falls through both
            // switches and yields null.
            var queue = base.GetQueue(state);
            if (queue != null)
                return queue;

            switch (state)
            {
                case RollState.InProduction:
                    return this.Production;

                case RollState.Pending:
                    return this.Pending;

                case RollState.Skipped:
                    return this.Skipped;

                case RollState.None:
                case RollState.Deleted:
                case RollState.Finished:
                case RollState.Archived:
                case RollState.BackedUp:
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// returns copy, not object stored in queue
        /// </summary>
        /// <param name="rollID"></param>
        /// <returns></returns>
        public async Task<RollTicket> GetCurrentProductionRollAsync(string rollID)
        {   
            return await Production.GetRollAsync(rollID);    
        }

        /// <summary>
        /// get copy, not object directly from pending
        /// </summary>
        /// <param name="rollID"></param>
        /// <returns></returns>
        public async Task<RollTicket> GetPendingRollAsync(string rollID)
        {
            // A null or empty ID means "take the head of the pending queue": the first entry is
            // returned through the indexer, or null when the queue is empty, and the asynchronous
            // lookup is skipped.
            if (String.IsNullOrEmpty(rollID))
                return Pending.Count > 0 ? Pending[0] : null;

            return await Pending.GetRollAsync(rollID);
        }

        private void SubscribeFileWatcherEvents()
        {
            this.Pending.FileWatcherChanged += OnFileWatcherChanged;
            this.Skipped.FileWatcherChanged += OnFileWatcherChanged;
            this.Production.FileWatcherChanged += OnFileWatcherChanged;
        }

        /// <summary>
        /// send from tubegui, because rollspetcounterservice does not have api how to communicate with queue - roll repetitiion counting steel service in netqlink is different
        /// </summary>
        /// <param name="rollGuid"></param>
        /// <param name="rollID"></param>
        /// <param name="repeatCounterTotal"></param>
        /// <param name="defectiveRepeatCounterTotal"></param>
        public void UpdateCurrentProductionRoll(string rollGuid, string rollID, Int32 repeatCounterTotal, Int32 defectiveRepeatCounterTotal)
        {
            // The production queue is indexed by the roll's GUID, not its roll ID, and when the
            // lookup gives null nothing changes. The totals replace the stored counters rather
            // than adding to them, and the roll ID is overwritten along with them.
            var productionRoll = this.Production[rollGuid];
            if (productionRoll != null)
            {
                productionRoll.RepeatCounter = repeatCounterTotal;
                productionRoll.DefectCounter = defectiveRepeatCounterTotal;
                productionRoll.RollID = rollID;
            }
        }
    }
}
