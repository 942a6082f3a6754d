using System.Collections.Generic;

namespace TubeSystem.Workflow.NetCounters
{
    /// <summary>
    /// Generic Order API.
    /// </summary>
    public interface IOrder
    {
        /// <summary>
        /// OrderID as defined in the inp/inf file.
        /// </summary>
        string OrderID { get; }

        /// <summary>
        /// User defined description.
        /// </summary>
        string OrderDescription { get; set; }

        /// <summary>
        /// File
        /// </summary>
        string Directory { get; }

        /// <summary>
        /// Order netto stop counters.
        /// </summary>
        OrderNetCounter OrderCounter { get; }

        /// <summary>
        /// List of all positions in the order.
        /// </summary>
        List<OrderPosition> OrderPositions { get; }

        /// <summary>
        /// Get number of Rolls for Article identified by its name.
        /// </summary>
        /// <param name="articleName"></param>
        /// <returns></returns>
        int GetRollCount(string articleName);

        /// <summary>
        /// Get the current active position.
        /// </summary>
        IOrderPosition CurrentPosition { get; }

        /// <summary>
        /// Sum for all counter categories and a list for all rolls.
        /// </summary>
        IEnumerable<NetCounter>          SumAndRollCounters { get; }

        /// <summary>
        /// List of roll-counter sorted in order of production.
        /// </summary>
        IEnumerable<RollNetCounter>      RollCounters { get; }

        /// <summary>
        /// Adds a position for an article and template; the dummy order accepts no positions.
        /// </summary>
        void AddPosition(string articleName, string templateName);

        /// <summary>
        /// Total amount of netto labels for all Rolls. Includes labels on rejected rolls.
        /// </summary>
        long TotalNettoLabels { get; }

        /// <summary>
        /// Total amount of netto repeats for all Rolls. Includes repeats on rejected rolls.
        /// </summary>
        long TotalNettoRepeats { get; }

        /// <summary>
        /// True if this is the dummy-order. Such orders won't accept any positions.
        /// </summary>
        bool IsNoOrder { get; }

        /// <summary>
        /// Reset all counters.
        /// </summary>
        void Reset();

        /// <summary>
        /// Demands an update of counters. This should be called in regular intervals. At least
        /// before writing counters to file.
        /// </summary>
        void Store();

        /// <summary>
        /// Refreshes every roll counter for the given number of active lanes, treating
        /// inspection-off labels as defects when the flag is set.
        /// </summary>
        void UpdateRollCounters(int activeLanes, bool InspectionOffAsDefect);
        /// <summary>
        /// Same refresh, but keeps each roll's own inspection-off setting.
        /// </summary>
        void UpdateRollCounters(int activeLanes);
        /// <summary>
        /// Takes the current counts of a roll ticket into its roll's counter, adding the roll to
        /// its position if it is new.
        /// </summary>
        void UpdateRollCounters(TubeContracts.QLink.IRollTicket ticket);
        /// <summary>
        /// Passes a workflow counter snapshot on to the order's counters.
        /// </summary>
        void UpdateWorkflowCounters(WebNetCountersSupport workflowCounters);
    }
}
