/*
 * Bridges QLink connect clients: it passes inspection notifications out and raises incoming
 * requests as events.
 */
using System;

namespace JalbeNix.ServiceRegistry
{
    public interface IQLinkConnectNotificationService
    {
        void RaiseInspectionEvent(ConnectNotificationBase notification);

        event Action<double, int, double, double, double[]> RepeatConfigurationChangeRequest;

        event Action SpliceRequest;

        event Action<SystemStates> SystemStateRequest;

        /// <summary>
        /// The event is a Func, so with several subscribers the invoker receives only the last
        /// handler's bool result.
        /// </summary>
        event Func<string, string, bool> LoadRollRequest;

        event Action<string> LoadTemplateRequest;

        event Func<bool, bool, bool> ResetRoll;
    }
}
