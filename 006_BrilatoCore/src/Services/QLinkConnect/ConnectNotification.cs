/*
 * Assembles a notification from an order and a roll ticket: it refreshes the order's roll
 * counters, builds the roll and article parts from the current position, and copies the order's
 * identity.
 */
using System.Linq;
using JalbeNix.ServiceRegistry;
using TubeContracts.QLink;
using TubeSystem.Workflow.NetCounters;

namespace Brilato.Core.Services.QLinkConnect
{
    public class ConnectNotification : ConnectNotificationBase
    {
        public ConnectNotification(ConnectNotificationType type, IRollTicket ticket, IOrder order)
        {
            if (order == null)
                throw new System.ArgumentNullException("order");
            if (ticket == null)
                throw new System.ArgumentNullException("ticket");

          
            // Counters are updated first so the roll part built below reads current counts.
            order.UpdateRollCounters(ticket);

            this.NotificationType = type;
            var pos= order.CurrentPosition; 
            // The counter is the first whose roll matches the ticket, or null when none does;
            // ConnectRoll then logs a warning and leaves its counts unassigned.
            this.Roll = new ConnectRoll(pos.RollCounters.FirstOrDefault(p=>p.Roll.IsSameRollAs(ticket)), ticket);
            this.Article = new ConnectArticle(ticket, pos);
            this.Pos = pos.Index;

            this.OrderID = order.OrderID;
            this.OrderDescription = order.OrderDescription;
        }
    }
}
