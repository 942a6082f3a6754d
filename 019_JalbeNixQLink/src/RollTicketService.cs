/*
 * Reports the current and previous roll tickets by following the order service. Initialize finds
 * the order service in the registry and subscribes to its RollChanged event. Current forwards to
 * the order service's ticket and is usable only after that lookup succeeded. Last holds the ticket
 * that the most recent roll change replaced.
 */
using JalbeNix.ServiceRegistry;
using TubeContracts.Infrastructure;
using TubeContracts.QLink;
using TubeSystem.Workflow;

namespace JalbeNix.QLink
{
    public class RollTicketService : IInitializableService, IService, IRollTicketService
    {
        private IOrderService m_OrderService;

        public RollTicketService()
        {
            this.Register();
        }

        public bool Initialized { get; private set; }

        public ServiceType ServiceType
        {
            get { return ServiceType.ROLLTICKET_SERVICE; }
        }

        public IRollTicket Current
        {
            get { return m_OrderService.CurrentRollTicket; }
        }

        public IRollTicket Last { get; private set; }

        public void Initialize()
        {
            m_OrderService = ServiceExtensions.Services[ServiceType.ORDER_SERVICE] as IOrderService;
            // Without a registered order service, Initialized stays false and a later call tries
            // again.
            if (m_OrderService != null)
            {
                m_OrderService.RollChanged += OnRollChanged;
                Initialized = true;
            }
        }

        private void OnRollChanged(IRollTicket @new, IRollTicket old, bool isInProduction)
        {
            // Keeps only the replaced ticket; the new one is read through the order service.
            Last = old;
        }
    }

}
