/*
 * Extends the rewinder queue set with three directory-watching queues for pending, skipped and
 * production roll tickets. Each is built under the same root and bound to its roll state. The
 * constructor creates the three queues, publishes the browsable list and only then routes their
 * file watcher events to the base handler, so every queue exists before it is subscribed. GetQueue
 * asks the base first and falls back to these queues, and the remaining methods read or update
 * roll tickets in the pending and production queues.
 */
using AuxiliaryFunctions.IO;
using System;
using System.Threading.Tasks;
using TubeContracts.Enums;
using TubeContracts.IO;
using TubeContracts.QLink;
using TubeSystem.Workflow.DirectoryQueues;
using RollState = TubeSystem.Objects.Orders.RollState;

namespace JalbeNix.QLink.RollManagement
{
    public class EditorRollTicketQueues : RewinderRollTicketQueues
    {
        /// <summary>
        /// The new modifier hides the base Pending and Skipped, so code holding a
        /// RewinderRollTicketQueues reference reaches the base properties rather than these queues.
        /// </summary>
        public new WatchingDirectoryQueue Pending { get; private set; }
        public new WatchingDirectoryQueue Skipped { get; private set; }
        public WatchingDirectoryQueue Production { get; private set; }

        /// <summary>  
        /// Enable or disable events in every file watcher/queue
        /// </summary> 
        public override bool EventsEnabled
        {
            set
            {
                // Setter only; the base queues are switched first, then each of the three queues
                // added here.
                base.EventsEnabled = value;
                Pending.EventsEnabled = value;
                Skipped.EventsEnabled = value;
                Production.EventsEnabled = value;
            }
        }

        /// <summary>Constructor</summary>
        public EditorRollTicketQueues(string root, string name)
            : base(root, name)
        {
            Pending = new WatchingDirectoryQueue(
                                    root
                                  , Directories.PathTicketQueuePending
                                  , RollState.Pending
                                  , false);

            Skipped = new WatchingDirectoryQueue(
                                    root
                                  , Directories.PathTicketQueueSkipped
                                  , RollState.Skipped
                                  , false);

            Production = new WatchingDirectoryQueue(
                                    root
                                  , Directories.PathTicketQueueProduction
                                  , RollState.Production
                                  , false); // Location needed to allow deleting the RollTicket in production queue.

            // Names inside the class resolve to the hiding properties, so this list holds the
            // Pending and Skipped queues created above plus the base Deleted, Sealed and Finished;
            // Production is left out of it.
            BrowsableQueues = new WatchingDirectoryQueue[]
                {
                      Pending
                    , Skipped
                    , Deleted
                    , Sealed
                    , Finished
                };

            // Runs after all three queues are assigned, so every subscription targets a
            // constructed queue.
            SubscribeFileWatcherEvents();
        }

        /// <summary>Gets the queue for the given roll state.</summary>
        public override WatchingDirectoryQueue GetQueue(RollState state)
        {
            var q = base.GetQueue(state);
            // A state the base already maps returns the base queue; the cases below are reached
            // only when the base returns null.
            if (q != null)
                return q;
            
            switch (state)
            {
                case RollState.Production:
                    return Production;
                case RollState.Pending:
                    return Pending;
                case RollState.Skipped:
                    return Skipped;
                default:
                    return null;
            }
        }

        public async Task<IRollTicket> GetCurrentProductionRollAsync(string rollID)
        {
            return await Production.GetRollAsync(rollID);
        }

        public async Task<IRollTicket> GetPendingRollAsync(string rollID)
        {
            // An empty or null ID returns the first queued pending ticket, or null when the queue
            // is empty, without awaiting anything.
            if (String.IsNullOrEmpty(rollID))
                return this.Pending.Count > 0 ? (this.Pending[0]) : (null);

            return await Pending.GetRollAsync(rollID);
        }

        #region Utilities

        private void SubscribeFileWatcherEvents()
        {
            Pending.FileWatcherChanged += base.OnFileWatcherChanged;
            Skipped.FileWatcherChanged += base.OnFileWatcherChanged;
            Production.FileWatcherChanged += base.OnFileWatcherChanged;
        }

        // Update roll ID, counter.
        public void UpdateCurrentProductionRoll(string rollGuid, string rollID, int repeatCounterTotal, int defectiveRepeatCounterTotal)
        {
            // Looked up by the roll GUID, and an unknown GUID leaves everything unchanged. The
            // counters are replaced with the given totals, not added to.
            IRollTicket roll = Production[rollGuid]; // Get file by query.
            if (roll != null)                        // [If] exists
            {
                roll.RepeatCounter = repeatCounterTotal;
                roll.DefectCounter = defectiveRepeatCounterTotal;
                roll.RollID = rollID;
            }
        }
        #endregion

    }
}
