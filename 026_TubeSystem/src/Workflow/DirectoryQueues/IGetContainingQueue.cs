/*
 * Maps a roll state to the watching directory queue that holds rolls in that state.
 */
using TubeSystem.Objects.Orders;
namespace TubeSystem.Workflow.DirectoryQueues
{
    public interface IGetContainingQueue
    {
        WatchingDirectoryQueue GetQueue(RollState state);
    }
}
