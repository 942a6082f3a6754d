namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Implements the MakeReady state
    /// </summary>
    public class ProductionStateMakeReady : IProductionState
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProductionStateMakeReady"/> class.
        /// </summary>
        public ProductionStateMakeReady(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Called only from the ProductionStates static constructor to build the fixed cycle.
        /// </summary>
        internal void setNextState(IProductionState nextState)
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
        public ProductionStateId Id { get { return ProductionStateId.MakeReady; } }

        /// <summary>
        /// Gets the next _nextState
        /// </summary>
        public IProductionState Next { get { return this._nextState; } }
        /// <summary>
        /// Null until ProductionStates wires it up. After that it always points to InProduction.
        /// </summary>
        private IProductionState _nextState;

        /// <summary>
        /// Is the state ready to be switched away
        /// </summary>
        public bool CanChange { get { return true; } }
    }
}
