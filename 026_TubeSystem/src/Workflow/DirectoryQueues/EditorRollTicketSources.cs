/*
 * Remembers the queues of the local press while sources are added, and exposes the first available
 * roll as the first pending one.
 */
using System.Collections.Generic;
using System.Linq;
using TubeContracts.Configuration;
using TubeSystem.Objects.Orders;
using TubeSystem;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class EditorRollTicketSources : RollTicketSources
    {

        public bool HasLocalPress
        {
            get
            {
                return LocalPress != null;
            }
        }

        public EditorRollTicketQueues LocalPress
        {
            get;
            private set;
        }
       
        public EditorRollTicketSources()
        {

        }

        protected override void Add(IRollTicketSourceInfo info)
        {
            base.Add(info);
            // Only a source that is both a press and local sets LocalPress. If several qualify,
            // the last one added wins.
            if (info.IsPress && info.IsLocalPress)
            {
                // The base Add has already run, so the lookup by name finds the source that was
                // just created; the first match is used.
                var source = Sources.FirstOrDefault(p => p.Name == info.Name);
                if (source != null)
                {
                    // A press-kind source holds the editor queues of its folder.
                    LocalPress = (EditorRollTicketQueues)source.Queue;
                }
            }
        }

        public RollTicket GetFirstPending()
        {
            return GetFirstAvailableRoll();
        }
    }
}
