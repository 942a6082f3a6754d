using System;
using TubeContracts.QLink;
using TubeContracts.QLink.Production;

namespace JalbeNix.ServiceRegistry
{
    /// <summary>
    /// Production state driven by roll tickets.
    /// </summary>
    public interface IQLinkProductionService
    {
        event Action<string> PreSetRollID;

        event Action<IProductionState, IRollTicketInfo> StateChanged;

        bool IsEnabled { get; }

        bool IsInProduction { get; }

        IProductionState CurrentState { get; }

        /// <summary>
        /// Returns whether the state changed; prev is the ticket being left.
        /// </summary>
        bool ChangeState(IRollTicketInfo prev);

        void RenameRoll(bool show, IRollInfoInput rollInfo, TubeContracts.Enums.QLink.QLinkRollInfoSelectionFlags flags);

        /// <summary>
        /// False when the user supplied no roll ID.
        /// </summary>
        bool TryGetRollIDByUserInput(out string rollID);

        /// <summary>
        /// Passes a notification of the production (e.g. the roll counter update of a waste-out)
        /// on to the QLink connect clients.
        /// </summary>
        void Notify(ConnectNotificationBase notification);
    }
}
