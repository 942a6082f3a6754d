/*
 * A named roll-ticket collection with a membership test and events that can be switched on and
 * off.
 */
using TubeSystem.Objects.Orders;
namespace TubeSystem.Workflow.DirectoryQueues
{
    public interface INamedCollection
    {
        string Name { get; }
        bool Contains(RollTicket roll);
        bool EventsEnabled { get; set; }
    }
}
