/*
 * A rewinder sources type that adds nothing to the base RollTicketSources behaviour.
 */
namespace TubeSystem.Workflow.DirectoryQueues
{
    public class RewinderRollTicketSources : RollTicketSources
    {
        public RewinderRollTicketSources():base()
        {

        }
    }
}
