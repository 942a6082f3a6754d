/*
 * Stands in as the order management service. It registers itself on construction, reports no
 * current order, no orders and not ready, and finds nothing, while Change and Reset do nothing.
 */
using JalbeNix.ServiceRegistry;
using TubeSystem.Workflow.NetCounters;

namespace TubeSystem.Workflow
{
    /// <summary>
    /// Fake order service to handling order early
    /// </summary>
    public class NullOrderManagementService : IOrderManagementService
    {
        public NextRollInfo NextRoll { get; } = new NextRollInfo();
        public IOrder[] Orders { get; } = new IOrder[] { };

        public NullOrderManagementService()
        {
            this.Register();
        }

        public IOrder Current => null;

        public bool HasOrders => false;

        public bool IsReady => false;

        public ServiceType ServiceType => ServiceType.OrderManagement;

        public void Change(string orderID, bool storeCurrent = true) { }

        public Order FindOrder(string orderID) => null;

        public void Reset() { }
    }
}
