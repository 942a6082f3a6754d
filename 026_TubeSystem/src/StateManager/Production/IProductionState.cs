/*
 * Production state in a chain of such states, identified by a ProductionStateId.
 */
namespace TubeSystem.StateManager.Production
{
    public interface IProductionState : IState<IProductionState>
    {
        ProductionStateId Id { get; }
    }
}
