/*
 * Rewinder roll ticket sources that add nothing to the base class.
 */
using JalbeNix.QLink.RollManagement;

namespace TubeSystem.Workflow.DirectoryQueues
{
    public class RewinderRollTicketSources : RollTicketSources
    {
        public RewinderRollTicketSources()
        {

        }  
    }
}
