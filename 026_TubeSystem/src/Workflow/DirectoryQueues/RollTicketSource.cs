/*
 * Wraps one configured roll-ticket source and builds its queue from the source kind. Editor and
 * Press both get EditorRollTicketQueues, File gets a WatchingDirectoryQueue and Rewinder gets
 * RewinderRollTicketQueues, each on the source's UNC path. Name, IsPress, event switching and
 * Contains all answer from Info or Queue.
 */
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem.Objects.Orders;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class RollTicketSource : INamedCollection
    {
        public string Name
        {
            get
            {
                // An empty name is returned when Info is null, while ToString then falls back to
                // the type name.
                return Info == null ? string.Empty : Info.Name;
            }
        }

        public IRollTicketSourceInfo Info
        {
            get;
            private set;
        }

        public INamedCollection Queue
        {
            get;
            private set;
        }

        public bool IsPress
        {
            get
            {
                return Info.IsPress;
            }
        }

        public bool EventsEnabled
        {
            get
            {
                return Queue.EventsEnabled;
            }
            set
            {
                Queue.EventsEnabled = value;
            }
        }

        public RollTicketSource(IRollTicketSourceInfo info)
        {
            Info = info;
            // Any other kind leaves Queue null.
            switch (info.SourceKind)
            {
                case SourceKind.Editor:
                case SourceKind.Press: Queue = new EditorRollTicketQueues(info.UNCIPPath, info.Name); break;
                case SourceKind.File: Queue = new WatchingDirectoryQueue(info.UNCIPPath, true, info.Name); break;
                case SourceKind.Rewinder: Queue = new RewinderRollTicketQueues(info.UNCIPPath, info.Name); break;
            }
        }

        public override string ToString()
        {
            return Info == null ? base.ToString() : Info.Name;
        }

        public bool Contains(RollTicket roll)
        {
            return Queue.Contains(roll);
        }
    }
}
