using System;
using System.Linq;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.DirectoryQueues
{
    /// <summary>
    /// A named set of directory queues (of one editor, rewinder or press); their file changes are
    /// passed on as one event.
    /// </summary>
    public abstract class WatchingRollTicketQueues : INamedCollection
    {
        public event Action<WatchingDirectoryQueue> FileWatcherChanged = q => { };

        protected WatchingRollTicketQueues(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The queues the user browses.</summary>
        public abstract WatchingDirectoryQueue[] BrowsableQueues { get; protected set; }

        public abstract bool EventsEnabled { get; set; }

        public bool Contains(RollTicket roll) => BrowsableQueues.Any(q => q.Contains(roll));

        protected void OnFileWatcherChanged(WatchingDirectoryQueue queue) => FileWatcherChanged(queue);

        public override string ToString() => Name;
    }
}
