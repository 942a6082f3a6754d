using System;
using JalbeNix.ServiceRegistry;
using TubeContracts.QLink;
using TubeSystem.Workflow.NetCounters;

namespace TubeSystem.Workflow
{
    /// <summary>
    /// Delegate used in <see cref="IOrderService.RollChanged"/>.
    /// </summary>
    /// <param name="new"></param>
    /// <param name="old"></param>
    /// <param name="isInProduction"></param>
    public delegate void RollChangedDelegate(IRollTicket @new, IRollTicket old, bool isInProduction);

    /// <summary>
    /// Interface for orderServiceProxy.
    /// </summary>
    public interface IOrderService
    {
        /// <summary>
        /// Event triggered when the production order has changed on the server.
        /// This can be triggered either by changing the order on the server or the client.
        /// </summary>
        event Action<IOrder> OrderChanged;

        /// <summary>
        /// Event triggered when the roll is changed which can be for packaging or for production.
        /// </summary>
        event RollChangedDelegate RollChanged;

        /// <summary>
        /// The current active order.
        /// </summary>
        IOrder Current { get; }

        /// <summary>
        /// Does the order collection contain any orders.
        /// </summary>
        bool HasOrders { get; }

        /// <summary>
        /// Is the connection fully established and ready to use.
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Get all loaded orders.
        /// </summary>
        IOrder[] Orders { get; }

        /// <summary>
        /// Returns the current roll-ticket. Can be null.
        /// Returns null if there are no rolls or there where never a roll set or the current order has been changed.
        /// </summary>
        IRollTicket CurrentRollTicket { get; set; }

        /// <summary>
        /// Change the orderID in the GUI and the QLink.
        /// NOTE: this method needs to be called regularly to keep the HOA connection alive.
        /// Keep in mind that the order has to support buffer data for core Order functionality,
        /// especially marking and template id working properly.
        /// </summary>
        /// <param name="orderID"></param>
        void Change(string orderID, bool storeCurrent = true);

        /// <summary>
        /// Find an order with a given id.
        /// </summary>
        /// <param name="orderID">ID of the order to search.</param>
        /// <returns>The order with the given id.</returns>
        Order FindOrder(string orderID);

        /// <summary>
        /// Reset the QLink/Station state for multi roll power cycle.
        /// Routine is calling <see cref="Report.EndRoll"/> or <see cref="Report.DiscardRoll"/>.
        /// This should be triggered by the UI or the PLC
        /// Does not to anything when there is no roll.
        /// </summary>
        void FinishRoll();

        /// <summary>
        /// Sends a production event (production start/stop of the current roll) to the QLink side.
        /// </summary>
        void OnEvent(ConnectNotificationBase notification);

        /// <summary>
        /// This method is only used for packaging!!!
        /// Generate a new roll with the current order.
        /// If there are no rolls the method will fail without any activity.
        /// </summary>
        void GenerateNewRollTicket();

        /// <summary>
        /// Reset the OrderService to "No Order".
        /// This call state.GoInactive on the connection and stops background operation.
        /// NOTE: can take a little time.
        /// </summary>
        void Reset();

        /// <summary>
        /// Used at very specific points of the packaging work process.
        /// Do not call.
        /// </summary>
        /// <param name="request"></param>
        void NameProductionRoll(JalbeNix.ServiceRegistry.NameRollRequest request);

        /// <summary>
        /// Is called at some points in the packaging to restore the template repeat count since
        /// the packaging normally does not iterate through orders.
        /// </summary>
        void  UpdateRepeatConfig(bool settingsChanged);

        /// <summary>
        /// Can the user change the order.
        /// If the GUI is showing one of the pages before the inp_file selection page it probably is no.
        /// </summary>
        /// <returns></returns>
        bool CanChangeOrder();
    }
}
