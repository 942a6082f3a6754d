/*
 * Starting production state with no active workflow. It can always change, and ProductionStates
 * links it forward to MakeReady after construction.
 */
using TubeContracts.Enums.QLink;
using TubeContracts.QLink.Production;

namespace JalbeNix.QLink.Services.ProductionState
{
    public class ProductionStateNoWorkflow : IProductionState
    {
        private IProductionState _nextState;

        public ProductionStateNoWorkflow(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Protected internal, so subclasses may also set the successor; Next is null until then.
        /// </summary>
        protected internal void setNextState(IProductionState nextState)
        {
            _nextState = nextState;
        }

        #region IProductionState Members       
        public string Name { get; private set; }

        public ProductionStateID Id => ProductionStateID.NoWorkflow;

        public IProductionState Next => _nextState;

        public bool CanChange => true;
        #endregion
    }
}
