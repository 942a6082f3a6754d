namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Implements the NoWorkflow state.
    /// </summary>
    public class ProductionStateNoWorkflow : IProductionState
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductionStateNoWorkflow"/> class.
        /// </summary>
        public ProductionStateNoWorkflow(string name)
        {
            // The name is used only for display. Identity comes from Id and the reference itself.
            this.Name = name;
        }

        /// <summary>
        /// Called only from the ProductionStates static constructor. NoWorkflow has no incoming
        /// transition, so it is reached only through Reset.
        /// </summary>
        protected internal void setNextState(IProductionState nextState)
        {
            this._nextState = nextState;
        }

        /// <summary>
        /// Gets the name of this state
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the id of this state
        /// </summary>
        public ProductionStateId Id { get { return ProductionStateId.NoWorkflow; } }

        /// <summary>
        /// Gets the next _nextState
        /// </summary>
        public IProductionState Next { get { return this._nextState; } }
        /// <summary>
        /// After setup this points to MakeReady.
        /// </summary>
        private IProductionState _nextState;

        /// <summary>
        /// Is the state ready to be switched away
        /// </summary>
        public bool CanChange { get { return true; } }
    }
}
