/*
 * Request/response API for a QLink connect peer. It covers orders, rolls, splices, repeats, lanes,
 * counters, jobs and system state, and raises InspectionEvent for notifications. IsPress and
 * IsRewinder report which side this end plays.
 */
using System;

namespace JalbeNix.ServiceRegistry
{
    public interface IQLinkConnectService
    {
        bool IsPress();

        bool IsRewinder();

        AddOrderResponse AddOrder(AddOrderRequest request);

        AddOrderPositionResponse AddOrderPosition(AddOrderPositionRequest request);

        SpliceResponse Splice(SpliceRequest request);

        /// <summary>
        /// SystemStates is both the request and the result.
        /// </summary>
        SystemStates ChangeSystemState(SystemStates request);

        NameRollResponse NameRoll(NameRollRequest request);

        GetOrderResponse GetOrder(GetOrderRequest request);

        /// <summary>
        /// Returns the same response type as GetOrder but takes no request.
        /// </summary>
        GetOrderResponse GetCurrentOrder();

        LoadRollResponse LoadRoll(LoadRollRequest request);

        SystemStates GetCurrentSystemState();

        RepeatChangeResponse ChangeRepeat(RepeatChangeRequest request);

        LaneChangeResponse ChangeLanes(LaneChangeRequest request);

        CounterResetResponse ResetCounters(CounterResetRequest request);

        JobLoadResponse LoadJob(JobLoadRequest request);

        event Action<ConnectNotificationBase> InspectionEvent;
    }
}
