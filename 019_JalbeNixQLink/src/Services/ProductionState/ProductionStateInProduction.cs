/*
 * Production state for a running roll. It can always change, and its successor is injected after
 * construction by ProductionStates, which points it back to MakeReady.
 */
using TubeContracts.Enums.QLink;
using TubeContracts.QLink.Production;

namespace JalbeNix.QLink.Services.ProductionState
{
    public class ProductionStateInProduction : IProductionState
    {
        private IProductionState _nextState;

        public ProductionStateInProduction(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Internal, so only this assembly wires the chain; Next stays null until this is called.
        /// </summary>
        internal void setNextState(IProductionState nextState)
        {
            _nextState = nextState;
        }

        #region IProductionState Members        
        public string Name { get; private set; }

        public ProductionStateID Id => ProductionStateID.InProduction;

        public IProductionState Next => _nextState;

        public bool CanChange => true;
        #endregion
    }
}
