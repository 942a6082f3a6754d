/*
 * State contract: a name, the following state, and whether changing is allowed.
 */
namespace TubeSystem.StateManager
{
    public interface IState<T> where T : class
    {
        string Name { get; }
        T Next { get; }
        bool CanChange { get; }
    }
}
