/*
 * Holds one shared instance of each production state and wires their successors in the static
 * constructor, which runs once before first access. Following Next from NoWorkflow gives
 * MakeReady, InProduction, MakeReady, InProduction and so on, so NoWorkflow is never re-entered.
 */
using TubeContracts.Enums.QLink;
using TubeContracts.QLink.Production;

namespace JalbeNix.QLink.Services.ProductionState
{
    public static class ProductionStates
    {
        public static ProductionStateNoWorkflow NoWorkflow { get; }
        public static ProductionStateMakeReady MakeReady { get; }
        public static ProductionStateInProduction InProduction { get; }

        static ProductionStates()
        {
            NoWorkflow = new ProductionStateNoWorkflow("NoWorkflow");
            MakeReady = new ProductionStateMakeReady("MakeReady");
            InProduction = new ProductionStateInProduction("InProduction");

            NoWorkflow.setNextState(MakeReady);
            MakeReady.setNextState(InProduction);
            InProduction.setNextState(MakeReady);
        }
    }
}
