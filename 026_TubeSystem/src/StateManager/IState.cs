namespace TubeSystem.StateManager
{
    /// <summary>
    /// Base interface for all states
    /// </summary>
    public interface IState<T> 
    {
        /// <summary>
        /// Is the state ready to be switched away
        /// </summary>
        bool CanChange { get; }

        /// <summary>
        /// Gets the next state
        /// </summary>
        T Next { get; }
    }
}
