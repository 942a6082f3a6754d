using System.Collections.Generic;
using TubeContracts.QLink;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Archives the finished roll tickets in the background; lists the rolls waiting to be archived. Stopped when
    /// the program closes.
    /// </summary>
    public interface ITicketArchiver : IService
    {
        IEnumerable<IRollTicket> ListArchiveTickets();

        void Stop();
    }
}
