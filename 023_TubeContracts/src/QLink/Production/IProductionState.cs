using TubeContracts.Enums.QLink;
using TubeSystem.StateManager;

namespace TubeContracts.QLink.Production
{
    /// <summary>
    /// A state of the production state machine.
    /// </summary>
    public interface IProductionState : IState<IProductionState>
    {
        ProductionStateID Id { get; }
    }
}
