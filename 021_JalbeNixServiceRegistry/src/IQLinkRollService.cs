/*
 * Signs or exports roll tickets; each action has an overload for one ticket and one for a
 * sequence.
 */
using System.Collections.Generic;
using TubeContracts.QLink;

namespace JalbeNix.ServiceRegistry
{
    public interface IQLinkRollService
    {
        void Sign(IEnumerable<IRollTicket> rolls, RollTicketUsage usage);

        void Sign(IRollTicket roll, RollTicketUsage usage);

        void Export(IEnumerable<IRollTicket> rolls, bool useWaitScreen);

        void Export(IRollTicket roll, bool useWaitScreen);
    }
}
