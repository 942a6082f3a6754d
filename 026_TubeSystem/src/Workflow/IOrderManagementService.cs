/*
 * Service contract for orders: the current order, the list and the next roll. It also switches by
 * order ID, optionally storing the current order first, and supports lookup and reset.
 */
using TubeSystem.Workflow.NetCounters;

namespace TubeSystem.Workflow
{
    public interface IOrderManagementService : IService
    {
        IOrder Current { get; }
        bool HasOrders { get; }
        bool IsReady { get; }
        NextRollInfo NextRoll { get; }
        IOrder[] Orders { get; }
        void Change(string orderID, bool storeCurrent = true);
        TubeSystem.Workflow.NetCounters.Order FindOrder(string orderID);
        void Reset();
    }
}
