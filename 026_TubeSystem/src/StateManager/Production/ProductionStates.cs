/*
 * Builds one shared instance of each production state and chains them NoWorkflow to MakeReady to
 * InProduction and back to MakeReady. No Next ever leads back to NoWorkflow.
 */
namespace TubeSystem.StateManager.Production
{
    /// <summary>
    /// Implements the production relevant states.
    /// </summary>
    public static class ProductionStates
    {
        static ProductionStates()
        {
            _makeReady = new ProductionStateMakeReady("MakeReady");
            _inProduction = new ProductionStateInProduction("InProduction");
            _noWorkflow = new ProductionStateNoWorkflow("NoWorkflow");

            // setNextState is internal, so the chain can only be wired from inside the assembly,
            // as done here.
            _noWorkflow.setNextState(_makeReady);
            _makeReady.setNextState(_inProduction);
            _inProduction.setNextState(_makeReady);
        }

        private static ProductionStateMakeReady _makeReady;
        private static ProductionStateInProduction _inProduction;
        private static ProductionStateNoWorkflow _noWorkflow;

        /// <summary>
        /// Gets the NoWorkflow state
        /// </summary>
        public static ProductionStateNoWorkflow NoWorkflow
        {
            // Returns the same instance every time, which lets StateManager.Reset compare states
            // by reference.
            get { return _noWorkflow; }
        }

        /// <summary>
        /// Gets the MakeReady state
        /// </summary>
        public static ProductionStateMakeReady MakeReady
        {
            get { return _makeReady; }
        }

        /// <summary>
        /// Gets the InProduction state
        /// </summary>
        public static ProductionStateInProduction InProduction
        {
            get { return _inProduction; }
        }
    }
}
