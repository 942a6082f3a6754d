namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Implements the production relevant state management.
    /// </summary>
    public class ProductionState : StateManager<ProductionState, IProductionState>
    {
        /// <summary>
        /// Resets itself to the null state
        /// </summary>
        public void Reset()
        {
            // NoWorkflow is the starting state. Instance has no current state until this is
            // called.
            this.Reset(ProductionStates.NoWorkflow);
        }

        /// <summary>
        /// Is the state manageer in the in production state
        /// </summary>
        public bool IsInProduction
        {
            // States are shared singletons from ProductionStates, so comparing references is
            // enough.
            get { return this.Current == ProductionStates.InProduction; }
        }
    }
}
